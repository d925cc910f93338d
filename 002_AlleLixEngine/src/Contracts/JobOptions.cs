/*
 * Holds every setting a conversion job can carry, read from JSON with camelCase keys fixed by
 * JsonPropertyName. Property initializers supply the defaults. System.Text.Json leaves a property
 * untouched when its key is absent, so a payload that omits a key keeps that default. Settings
 * cover source and target IMAP accounts, Graph tokens and Office 365 users, selections of folders,
 * items and paths, attachment and contact exports, and output layout. Mode fields are free
 * strings, and this class checks none of them.
 */
using System.Text.Json.Serialization;

namespace AlleLix.Engine.Contracts;

public sealed class JobOptions
{
    /// <summary>
    /// Defaults to true, unlike bool fields such as SaveAttachments and RemoveDuplicates, which
    /// stay false when absent.
    /// </summary>
    [JsonPropertyName("recursive")]
    public bool Recursive { get; set; } = true;

    /// <summary>
    /// Has no initializer, so an absent key gives 0.
    /// </summary>
    [JsonPropertyName("demoLimit")]
    public int DemoLimit { get; set; }

    [JsonPropertyName("imapHost")]
    public string? ImapHost { get; set; }

    /// <summary>
    /// Port 993 and ImapSsl true are the defaults together, and setting one does not change the
    /// other.
    /// </summary>
    [JsonPropertyName("imapPort")]
    public int ImapPort { get; set; } = 993;

    [JsonPropertyName("imapSsl")]
    public bool ImapSsl { get; set; } = true;

    [JsonPropertyName("imapUser")]
    public string? ImapUser { get; set; }

    [JsonPropertyName("imapPassword")]
    public string? ImapPassword { get; set; }

    [JsonPropertyName("imapFolder")]
    public string ImapFolder { get; set; } = "Inbox";

    /// <summary>
    /// The target IMAP fields repeat the source set with the same defaults: port 993, SSL on and
    /// folder Inbox.
    /// </summary>
    [JsonPropertyName("targetImapHost")]
    public string? TargetImapHost { get; set; }

    [JsonPropertyName("targetImapPort")]
    public int TargetImapPort { get; set; } = 993;

    [JsonPropertyName("targetImapSsl")]
    public bool TargetImapSsl { get; set; } = true;

    [JsonPropertyName("targetImapUser")]
    public string? TargetImapUser { get; set; }

    [JsonPropertyName("targetImapPassword")]
    public string? TargetImapPassword { get; set; }

    [JsonPropertyName("targetImapFolder")]
    public string TargetImapFolder { get; set; } = "Inbox";

    /// <summary>
    /// Graph tokens and the IMAP, PST and Notes passwords are held as plain strings in this object
    /// and go wherever it is passed.
    /// </summary>
    [JsonPropertyName("graphAccessToken")]
    public string? GraphAccessToken { get; set; }

    [JsonPropertyName("graphRefreshToken")]
    public string? GraphRefreshToken { get; set; }

    [JsonPropertyName("office365User")]
    public string? Office365User { get; set; }

    [JsonPropertyName("targetGraphAccessToken")]
    public string? TargetGraphAccessToken { get; set; }

    [JsonPropertyName("targetGraphRefreshToken")]
    public string? TargetGraphRefreshToken { get; set; }

    [JsonPropertyName("targetOffice365User")]
    public string? TargetOffice365User { get; set; }

    [JsonPropertyName("sessionId")]
    public string? SessionId { get; set; }

    /// <summary>
    /// The selection lists stay null when the key is absent, which is distinct from an empty list
    /// sent explicitly.
    /// </summary>
    [JsonPropertyName("selectedFolderIds")]
    public List<string>? SelectedFolderIds { get; set; }

    [JsonPropertyName("selectedFolderNamePaths")]
    public List<string>? SelectedFolderNamePaths { get; set; }

    [JsonPropertyName("selectedItemIds")]
    public List<string>? SelectedItemIds { get; set; }

    [JsonPropertyName("preserveFolderStructure")]
    public bool PreserveFolderStructure { get; set; } = true;

    [JsonPropertyName("cloudFolderMode")]
    public string? CloudFolderMode { get; set; }

    [JsonPropertyName("cloudPreset")]
    public string? CloudPreset { get; set; }

    [JsonPropertyName("saveAttachments")]
    public bool SaveAttachments { get; set; }

    [JsonPropertyName("extractAttachments")]
    public bool ExtractAttachments { get; set; }

    /// <summary>
    /// String modes such as this one accept any text, and the default applies only when the key is
    /// missing.
    /// </summary>
    [JsonPropertyName("attachmentFilterMode")]
    public string AttachmentFilterMode { get; set; } = "popular";

    [JsonPropertyName("attachmentExtensions")]
    public List<string>? AttachmentExtensions { get; set; }

    [JsonPropertyName("attachmentLayout")]
    public string AttachmentLayout { get; set; } = "byMessage";

    [JsonPropertyName("exportCalendarsIcs")]
    public bool ExportCalendarsIcs { get; set; }

    [JsonPropertyName("exportContactsVcf")]
    public bool ExportContactsVcf { get; set; }

    [JsonPropertyName("contactsVcfMode")]
    public string ContactsVcfMode { get; set; } = "separate";

    [JsonPropertyName("vcardVersion")]
    public string VcardVersion { get; set; } = "3.0";

    /// <summary>
    /// A string-to-string dictionary that stays null unless the payload sends it.
    /// </summary>
    [JsonPropertyName("contactsColumnMap")]
    public Dictionary<string, string>? ContactsColumnMap { get; set; }

    [JsonPropertyName("exportContactsCsv")]
    public bool ExportContactsCsv { get; set; }

    [JsonPropertyName("contactsCsvMode")]
    public string ContactsCsvMode { get; set; } = "single";

    [JsonPropertyName("contactsCsvProfile")]
    public string ContactsCsvProfile { get; set; } = "generic";

    [JsonPropertyName("contactsCsvDelimiter")]
    public string ContactsCsvDelimiter { get; set; } = "comma";

    [JsonPropertyName("contactsDedupMatch")]
    public string ContactsDedupMatch { get; set; } = "email_or_name";

    [JsonPropertyName("exportEmailAddresses")]
    public bool ExportEmailAddresses { get; set; }

    [JsonPropertyName("emailAddressFormat")]
    public string EmailAddressFormat { get; set; } = "csv";

    [JsonPropertyName("notesIdPath")]
    public string? NotesIdPath { get; set; }

    [JsonPropertyName("notesIdPassword")]
    public string? NotesIdPassword { get; set; }

    [JsonPropertyName("ignoreEmptyFolders")]
    public bool IgnoreEmptyFolders { get; set; } = true;

    [JsonPropertyName("pdfIncludeHeader")]
    public bool PdfIncludeHeader { get; set; } = true;

    [JsonPropertyName("mboxMode")]
    public string MboxMode { get; set; } = "single";

    [JsonPropertyName("containerSplitMode")]
    public string ContainerSplitMode { get; set; } = "single";

    [JsonPropertyName("pstPassword")]
    public string? PstPassword { get; set; }

    [JsonPropertyName("nsfTemplate")]
    public string NsfTemplate { get; set; } = "mail";

    [JsonPropertyName("selectedPaths")]
    public List<string>? SelectedPaths { get; set; }

    [JsonPropertyName("namingConvention")]
    public string NamingConvention { get; set; } = "subject_id";

    [JsonPropertyName("fileConflictMode")]
    public string FileConflictMode { get; set; } = "rename";

    [JsonPropertyName("removeDuplicates")]
    public bool RemoveDuplicates { get; set; }

    /// <summary>
    /// SkipExistingMessages and IgnoreEmptyFolders default to true, so both apply unless the
    /// payload sends false.
    /// </summary>
    [JsonPropertyName("skipExistingMessages")]
    public bool SkipExistingMessages { get; set; } = true;

    [JsonPropertyName("onInvalidMessage")]
    public string OnInvalidMessage { get; set; } = "continue";

    [JsonPropertyName("textEncoding")]
    public string TextEncoding { get; set; } = "utf8";

    [JsonPropertyName("unicodePst")]
    public bool UnicodePst { get; set; } = true;

    /// <summary>
    /// SplitPst defaults to false and PstSplitMode to single, while PstSplitSizeMb already holds
    /// 2048, so a size is in place before splitting is turned on.
    /// </summary>
    [JsonPropertyName("splitPst")]
    public bool SplitPst { get; set; }

    [JsonPropertyName("pstSplitMode")]
    public string PstSplitMode { get; set; } = "single";

    [JsonPropertyName("pstSplitSizeMb")]
    public int PstSplitSizeMb { get; set; } = 2048;

    [JsonPropertyName("outputFolderPrefix")]
    public string? OutputFolderPrefix { get; set; }
}
