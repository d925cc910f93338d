using System;
using System.Runtime.InteropServices;

namespace AlleLix.Engine.Converters.Core
{
    /// <summary>
    /// Maps raw Notes/COM failure strings to coarse categories and retry hints.
    /// </summary>
    public static class NsfAccessFailureClassifier
    {
        /// <summary>
        /// HRESULT 0x80040FDC that Notes COM reports when a database cannot be opened.
        /// Prefer this over string matching when it shows up as a COM exception.
        /// </summary>
        private const int HResultNotesCannotOpenDatabase = unchecked((int)0x80040FDC);

        /// <summary>Treat <see cref="Exception"/> from Notes/COM as our coarse failure category (structured before string matching).</summary>
        public static NsfAccessFailureKind ClassifyException(Exception ex)
        {
            if (ex == null)
                return NsfAccessFailureKind.Unknown;

            // A COMException carrying 0x80040FDC is classed as AclDenied from the HRESULT alone;
            // the message text is never inspected, so wording changes cannot move it into another
            // category.
            if (ex is COMException && Marshal.GetHRForException(ex) == HResultNotesCannotOpenDatabase)
                return NsfAccessFailureKind.AclDenied;

            var text = ex.Message ?? string.Empty;
            return Classify(text);
        }

        /// <summary>Map combined COM/library error text to a coarse failure kind.</summary>
        public static NsfAccessFailureKind Classify(string message)
        {
            if (string.IsNullOrEmpty(message))
                return NsfAccessFailureKind.Unknown;

            var m = message;
            // Checked first so a null-handle message that also says "cannot open database" stays
            // DatabaseHandleNull rather than AclDenied.
            if (m.Contains("GetDatabase returned null", StringComparison.OrdinalIgnoreCase))
                return NsfAccessFailureKind.DatabaseHandleNull;

            // 80040FDC / "not authorized" — before generic ACL "cannot open database"
            if (LooksLikeNotesAclDenied(m))
                return NsfAccessFailureKind.AclDenied;

            // This phrase is tested before the COM-registration check, while the broad "encrypt"
            // match comes after it, so a class-not-registered message that mentions encryption is
            // still reported as a COM problem.
            if (m.Contains("local access protection", StringComparison.OrdinalIgnoreCase))
                return NsfAccessFailureKind.LocalFileEncryption;
            if (m.Contains("REGDB_E_CLASSNOTREG", StringComparison.OrdinalIgnoreCase)
                || m.Contains("80040154", StringComparison.OrdinalIgnoreCase)
                || m.Contains("class is not registered", StringComparison.OrdinalIgnoreCase)
            )
                return NsfAccessFailureKind.NotesComNotRegistered;

            if (m.Contains("encrypt", StringComparison.OrdinalIgnoreCase))
                return NsfAccessFailureKind.LocalFileEncryption;

            return NsfAccessFailureKind.Generic;
        }

        public static bool ShouldOfferNotesIdRetry(string message)
        {
            // The ID-password check runs before classification because a message such as "wrong
            // password ... cannot open database" would otherwise still reach the same answer, but
            // a password message matching no Classify rule would not.
            if (LooksLikeNotesIdPasswordFailure(message))
                return true;

            var kind = Classify(message ?? string.Empty);
            if (kind == NsfAccessFailureKind.AclDenied
                || kind == NsfAccessFailureKind.DatabaseHandleNull
                || kind == NsfAccessFailureKind.LocalFileEncryption)
                return true;

            if (string.IsNullOrEmpty(message))
                return false;

            // Fallback for password messages with none of the specific words, e.g. "Enter Notes
            // password" returns true here.
            return message.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0
                && message.IndexOf("Notes", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Machine-readable bucket for API clients when open fails.
        /// </summary>
        public static string ErrorCodeFor(NsfAccessFailureKind kind, string message)
        {
            // The kind argument is not consulted; the code follows only from the message text, so
            // a caller passing a kind that disagrees with the message still gets the message-based
            // result.
            if (!ShouldOfferNotesIdRetry(message))
                return "OPEN_FAILED";
            return "NOTES_ID_REQUIRED";
        }

        /// <summary>
        /// Notes reports wrong user/client ID as a password problem — do not tie this to "cannot open database"
        /// (that often means ACL and must not trigger an ID retry loop).
        /// </summary>
        public static bool LooksLikeNotesIdPasswordFailure(string message)
        {
            if (string.IsNullOrEmpty(message))
                return false;
            var m = message;
            // Without the word "password" nothing else counts, so "invalid ID file" alone returns
            // false.
            if (m.IndexOf("password", StringComparison.OrdinalIgnoreCase) < 0)
                return false;
            if (m.IndexOf("incorrect", StringComparison.OrdinalIgnoreCase) >= 0
                || m.IndexOf("invalid", StringComparison.OrdinalIgnoreCase) >= 0
                || m.IndexOf("wrong", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            if (m.IndexOf("ID file", StringComparison.OrdinalIgnoreCase) >= 0
                || m.IndexOf("user id", StringComparison.OrdinalIgnoreCase) >= 0
                || m.IndexOf("key file", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            return false;
        }

        /// <summary>"Not authorized", ACL denial, or 0x80040FDC — distinct from wrong ID password.</summary>
        private static bool LooksLikeNotesAclDenied(string m)
        {
            if (m.IndexOf("not authorized", StringComparison.OrdinalIgnoreCase) >= 0
                || m.IndexOf("not authorised", StringComparison.OrdinalIgnoreCase) >= 0
                || m.IndexOf("you are not authorized", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            // Notes COM and wrapped errors use these phrasings for ACL / ID lacks DB access.
            if (m.IndexOf("cannot open database", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            if (m.IndexOf("80040fdc", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            // Both words must appear; "cannot access server" alone does not match.
            if (m.IndexOf("cannot access", StringComparison.OrdinalIgnoreCase) >= 0
                && m.IndexOf("database", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            return false;
        }
    }
}
