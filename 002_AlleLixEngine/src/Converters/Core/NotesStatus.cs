using System;

namespace AlleLix.Engine.Converters.Core
{
    /// <summary>
    /// /notes-status response — what we can see without actually opening Notes.
    /// </summary>
    public sealed class NotesStatus
    {
        public bool Ready { get; set; }
        /// <summary>
        /// Starts as "unknown" until a probe sets a specific code.
        /// </summary>
        public string Code { get; set; } = "unknown";
        public string Message { get; set; } = "";
        /// <summary>
        /// Null when there is no advisory to show, as opposed to an empty string.
        /// </summary>
        public string VersionAdvisory { get; set; }
        public string TemplateAdvisory { get; set; }
        public bool IsWindows { get; set; }
        /// <summary>True when this engine process is 32-bit (x86) — matches many 32-bit Notes installs.</summary>
        public bool IsX86Process { get; set; }
        /// <summary>4 or 8 — same as IntPtr.Size. On x64 Windows with 32-bit Notes, COM often returns REGDB_E_CLASSNOTREG until the engine runs as x86/Any CPU.</summary>
        public int ProcessBitness { get; set; }

        public bool RegistryFound { get; set; }
        public bool ComRegistered { get; set; }
        public string ComProgId { get; set; }
        public bool UsesOleAutomation { get; set; }
        /// <summary>
        /// These paths are null when not found, not empty strings.
        /// </summary>
        public string InstallPath { get; set; }
        public string DataPath { get; set; }
        public string IniPath { get; set; }
        public string Version { get; set; }
        /// <summary>
        /// Stays -1 when no version could be parsed, so 0 is never the "unknown" marker.
        /// </summary>
        public int MajorVersion { get; set; } = -1;
        public bool NotesExeFound { get; set; }
        public bool NnotesDllFound { get; set; }
        public bool HasMailTemplate { get; set; }
        public bool HasNamesTemplate { get; set; }
        public string TemplateMailPath { get; set; }
        public string TemplateNamesPath { get; set; }
    }
}
