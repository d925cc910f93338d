/*
 * Builds a case-insensitive registry that maps converter ids such as PST_TO_MBOX to factories, and
 * hands out a new IConverter from the matching factory on each Create call. The constructor fills
 * the registry through a series of family helpers. Most of them compose ids from a source prefix
 * and a target suffix, and bind the matching source kind, target kind or provider preset into the
 * factory closure. Because every registration writes through the indexer, a later registration of
 * an id replaces an earlier one. IMAP download and upload converters are wrapped in
 * OptionsInjectingConverter, which writes a provider preset into the job options before each call
 * it forwards.
 */
using AlleLix.Engine.Contracts;
using AlleLix.Engine.Converters.Imap;
using AlleLix.Engine.Converters.Core;

namespace AlleLix.Engine.Converters;

public sealed class ConverterFactory
{
    /// <summary>
    /// Keys are compared with OrdinalIgnoreCase, so "eml_to_pst" and "EML_TO_PST" resolve to the
    /// same entry; values are factories rather than instances, so each lookup yields a fresh
    /// converter.
    /// </summary>
    private readonly Dictionary<string, Func<IConverter>> _map = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The first item becomes the id suffix and the second is the target kind given to the
    /// pipeline, so PDF ids produce MailTargetKind.PdfAsHtml and EXTRACT ids produce ExtractOnly.
    /// </summary>
    private static readonly (string abbr, MailTargetKind target)[] FileMailTargets =
    {
        ("PST", MailTargetKind.Pst), ("EML", MailTargetKind.Eml), ("EMLX", MailTargetKind.Emlx),
        ("MSG", MailTargetKind.Msg), ("MBOX", MailTargetKind.Mbox), ("HTML", MailTargetKind.Html),
        ("MHTML", MailTargetKind.Mhtml), ("PDF", MailTargetKind.PdfAsHtml),
        ("TGZ", MailTargetKind.Tgz), ("EXTRACT", MailTargetKind.ExtractOnly),
    };

    public ConverterFactory()
    {
        // File/archive source -> all mail targets
        RegisterFileMatrix("EML", MailSourceKind.EmlFiles);
        RegisterFileMatrix("EMLX", MailSourceKind.EmlxFiles);
        RegisterFileMatrix("MSG", MailSourceKind.MsgFiles);
        RegisterFileMatrix("MBOX", MailSourceKind.MboxFiles);
        RegisterFileMatrix("PST", MailSourceKind.PstFile);
        // OST ids reuse the PST reader kind, and THUNDERBIRD ids below reuse the MBOX reader kind,
        // so they differ from those families only in their id.
        RegisterFileMatrix("OST", MailSourceKind.PstFile);
        RegisterFileMatrix("THUNDERBIRD", MailSourceKind.MboxFiles);
        // TGZ gets nine targets instead of ten, because RegisterFileMatrix skips TGZ_TO_TGZ.
        RegisterFileMatrix("TGZ", MailSourceKind.TgzArchive);

        // These five ids were already written by the matrix above with the same reader kind and
        // target; registering them again replaces those factories with equivalent ones.
        Register("EML_TO_TGZ", () => new PipelineConverter("EML_TO_TGZ", new MailPipelineSourceReader(MailSourceKind.EmlFiles), MailTargetKind.Tgz));
        Register("MSG_TO_TGZ", () => new PipelineConverter("MSG_TO_TGZ", new MailPipelineSourceReader(MailSourceKind.MsgFiles), MailTargetKind.Tgz));
        Register("PST_TO_TGZ", () => new PipelineConverter("PST_TO_TGZ", new MailPipelineSourceReader(MailSourceKind.PstFile), MailTargetKind.Tgz));
        Register("MBOX_TO_TGZ", () => new PipelineConverter("MBOX_TO_TGZ", new MailPipelineSourceReader(MailSourceKind.MboxFiles), MailTargetKind.Tgz));
        Register("EMLX_TO_TGZ", () => new PipelineConverter("EMLX_TO_TGZ", new MailPipelineSourceReader(MailSourceKind.EmlxFiles), MailTargetKind.Tgz));

        RegisterNsf();
        RegisterImapDownloads();
        RegisterImapUploads();
        RegisterImapBridge();
        RegisterOffice365Backup();
        RegisterOffice365UploadsAndBridges();

        // ---------- Contacts family (VCF <-> PST / MSG / CSV / NSF) ----------
        Register("VCF_TO_PST", () => new VcfToPstConverter("VCF_TO_PST"));
        Register("VCF_TO_MSG", () => new VcfToMsgConverter());
        Register("VCF_TO_CSV", () => new VcfToCsvConverter());
        Register("PST_TO_VCF", () => new PstToVcfConverter("PST_TO_VCF"));
        Register("OST_TO_VCF", () => new PstToVcfConverter("OST_TO_VCF"));
        Register("MSG_TO_VCF", () => new MsgToVcfConverter());
        Register("CSV_TO_VCF", () => new CsvToVcfConverter());
        Register("EXCEL_TO_VCF", () => new ExcelToVcfConverter());
        Register("NSF_TO_VCF", () => new NsfToVcfConverter());
        Register("VCF_TO_NSF", () => new VcfToNsfConverter());

        // ---------- Contact utilities ----------
        Register("VCF_MERGE", () => new VcfMergeConverter());
        Register("VCF_SPLIT", () => new VcfSplitConverter());
        Register("VCF_DEDUP", () => new VcfDedupConverter());

        // ---------- Import/Export family ----------
        Register("CONTACTS_IMPORT", () => new VcfToPstConverter("CONTACTS_IMPORT"));
        // CONTACTS_EXPORT and OST_TO_VCF reuse PstToVcfConverter, and the two import ids around it
        // reuse VcfToPstConverter, with only the name argument telling the instances apart.
        Register("CONTACTS_EXPORT", () => new PstToVcfConverter("CONTACTS_EXPORT"));
        Register("EXPORT_IMPORT_CONTACTS", () => new VcfToPstConverter("EXPORT_IMPORT_CONTACTS"));
    }

    // =====================================================================
    //  Notes / NSF target and source families
    // =====================================================================

    private void RegisterNsf()
    {
        // NSF -> targets
        void FromNsf(string suffix, MailTargetKind target) =>
            Register("NSF_TO_" + suffix, () => new NsfSourceConverter("NSF_TO_" + suffix, target));
        // Each call registers NSF_TO_<suffix> with an NsfSourceConverter named after that id,
        // covering the same ten targets as the file matrix; for example NSF_TO_PDF carries
        // MailTargetKind.PdfAsHtml.
        FromNsf("PST", MailTargetKind.Pst);
        FromNsf("EML", MailTargetKind.Eml);
        FromNsf("EMLX", MailTargetKind.Emlx);
        FromNsf("MSG", MailTargetKind.Msg);
        FromNsf("MBOX", MailTargetKind.Mbox);
        FromNsf("HTML", MailTargetKind.Html);
        FromNsf("MHTML", MailTargetKind.Mhtml);
        FromNsf("PDF", MailTargetKind.PdfAsHtml);
        FromNsf("TGZ", MailTargetKind.Tgz);
        FromNsf("EXTRACT", MailTargetKind.ExtractOnly);

        // sources -> NSF
        void ToNsf(string prefix, MailSourceKind source) =>
            Register(prefix + "_TO_NSF", () => new NsfTargetConverter(prefix + "_TO_NSF", source));
        // Each source prefix gets a <prefix>_TO_NSF id whose NsfTargetConverter reads with the
        // given source kind; OST and THUNDERBIRD again map onto the PST and MBOX kinds.
        ToNsf("EML", MailSourceKind.EmlFiles);
        ToNsf("EMLX", MailSourceKind.EmlxFiles);
        ToNsf("MSG", MailSourceKind.MsgFiles);
        ToNsf("MBOX", MailSourceKind.MboxFiles);
        ToNsf("PST", MailSourceKind.PstFile);
        ToNsf("OST", MailSourceKind.PstFile);
        ToNsf("TGZ", MailSourceKind.TgzArchive);
        ToNsf("THUNDERBIRD", MailSourceKind.MboxFiles);
    }

    // =====================================================================
    //  IMAP download family: IMAP/BACKUP -> target
    // =====================================================================

    private void RegisterImapDownloads()
    {
        // No preset is passed here, so the injected step changes nothing and CloudPreset keeps
        // whatever value the job already holds.
        RegisterImapDownload("IMAP_TO_PST", MailTargetKind.Pst);
        RegisterImapDownload("IMAP_TO_EML", MailTargetKind.Eml);
        RegisterImapDownload("IMAP_TO_MSG", MailTargetKind.Msg);
        RegisterImapDownload("IMAP_TO_MBOX", MailTargetKind.Mbox);
        RegisterImapDownload("IMAP_TO_EMLX", MailTargetKind.Emlx);
        RegisterImapDownload("IMAP_TO_HTML", MailTargetKind.Html);
        RegisterImapDownload("IMAP_TO_MHTML", MailTargetKind.Mhtml);
        RegisterImapDownload("IMAP_TO_PDF", MailTargetKind.PdfAsHtml);
        RegisterImapDownload("IMAP_TO_EXTRACT", MailTargetKind.ExtractOnly);

        // BACKUP ids build the same ImapDownloadConverter as the IMAP ids, named after the BACKUP
        // id; this group has no EXTRACT entry.
        RegisterImapDownload("BACKUP_TO_PST", MailTargetKind.Pst);
        RegisterImapDownload("BACKUP_TO_EML", MailTargetKind.Eml);
        RegisterImapDownload("BACKUP_TO_MSG", MailTargetKind.Msg);
        RegisterImapDownload("BACKUP_TO_MBOX", MailTargetKind.Mbox);
        RegisterImapDownload("BACKUP_TO_EMLX", MailTargetKind.Emlx);
        RegisterImapDownload("BACKUP_TO_HTML", MailTargetKind.Html);
        RegisterImapDownload("BACKUP_TO_MHTML", MailTargetKind.Mhtml);
        RegisterImapDownload("BACKUP_TO_PDF", MailTargetKind.PdfAsHtml);
    }

    // =====================================================================
    //  IMAP upload family: source -> IMAP and provider presets
    // =====================================================================

    private void RegisterImapUploads()
    {
        // Each line expands to five ids through ForEachImapPreset. For example, "EML" gives
        // EML_TO_IMAP with no preset and EML_TO_GMAIL with preset gmail, each an upload converter
        // for EmlFiles wrapped to inject that preset.
        ForEachImapPreset("EML", (id, p) => RegisterImapUpload(id, MailSourceKind.EmlFiles, p));
        ForEachImapPreset("EMLX", (id, p) => RegisterImapUpload(id, MailSourceKind.EmlxFiles, p));
        ForEachImapPreset("MSG", (id, p) => RegisterImapUpload(id, MailSourceKind.MsgFiles, p));
        ForEachImapPreset("MBOX", (id, p) => RegisterImapUpload(id, MailSourceKind.MboxFiles, p));
        ForEachImapPreset("PST", (id, p) => RegisterImapUpload(id, MailSourceKind.PstFile, p));
        ForEachImapPreset("OST", (id, p) => RegisterImapUpload(id, MailSourceKind.PstFile, p));
        ForEachImapPreset("THUNDERBIRD", (id, p) => RegisterImapUpload(id, MailSourceKind.MboxFiles, p));
        ForEachImapPreset("TGZ", (id, p) => RegisterImapUpload(id, MailSourceKind.TgzArchive, p));
        // NSF -> IMAP is fully native (no PST bridge). 4 presets.
        ForEachImapPreset("NSF", (id, preset) => Register(id, () => new OptionsInjectingConverter(
            new NsfToImapConverter(id), o => ConverterFactory.ApplyPreset(o, preset))));
    }

    // =====================================================================
    //  IMAP -> IMAP bridge
    // =====================================================================

    private void RegisterImapBridge()
    {
        Register("IMAP_TO_IMAP", () => new ImapToImapConverter());
    }

    // =====================================================================
    //  Office 365 backup family: OFFICE365 -> target
    // =====================================================================

    private void RegisterOffice365Backup()
    {
        // Bk registers an id whose factory builds an Office365BackupConverter named after the id;
        // the OFFICE365 and OFFICEBACKUP groups map the same nine target kinds.
        void Bk(string id, MailTargetKind target) => Register(id, () => new Office365BackupConverter(id, target));
        Bk("OFFICE365_TO_PST", MailTargetKind.Pst);
        Bk("OFFICE365_TO_EML", MailTargetKind.Eml);
        Bk("OFFICE365_TO_MSG", MailTargetKind.Msg);
        Bk("OFFICE365_TO_MBOX", MailTargetKind.Mbox);
        Bk("OFFICE365_TO_EMLX", MailTargetKind.Emlx);
        Bk("OFFICE365_TO_HTML", MailTargetKind.Html);
        Bk("OFFICE365_TO_MHTML", MailTargetKind.Mhtml);
        Bk("OFFICE365_TO_PDF", MailTargetKind.PdfAsHtml);
        Bk("OFFICE365_TO_EXTRACT", MailTargetKind.ExtractOnly);
        // end-to-end OFFICEBACKUP alias
        Bk("OFFICEBACKUP_TO_PST", MailTargetKind.Pst);
        Bk("OFFICEBACKUP_TO_EML", MailTargetKind.Eml);
        Bk("OFFICEBACKUP_TO_MSG", MailTargetKind.Msg);
        Bk("OFFICEBACKUP_TO_MBOX", MailTargetKind.Mbox);
        Bk("OFFICEBACKUP_TO_EMLX", MailTargetKind.Emlx);
        Bk("OFFICEBACKUP_TO_HTML", MailTargetKind.Html);
        Bk("OFFICEBACKUP_TO_MHTML", MailTargetKind.Mhtml);
        Bk("OFFICEBACKUP_TO_PDF", MailTargetKind.PdfAsHtml);
        Bk("OFFICEBACKUP_TO_EXTRACT", MailTargetKind.ExtractOnly);
    }

    // =====================================================================
    //  Graph upload + supporting 4 bridges
    // =====================================================================

    private void RegisterOffice365UploadsAndBridges()
    {
        // Up binds each source prefix to a GraphUploadConverter reading that source kind; OST and
        // THUNDERBIRD reuse the PST and MBOX kinds.
        void Up(string id, MailSourceKind source) => Register(id, () => new GraphUploadConverter(id, source));
        Up("EML_TO_OFFICE365", MailSourceKind.EmlFiles);
        Up("EMLX_TO_OFFICE365", MailSourceKind.EmlxFiles);
        Up("MSG_TO_OFFICE365", MailSourceKind.MsgFiles);
        Up("MBOX_TO_OFFICE365", MailSourceKind.MboxFiles);
        Up("THUNDERBIRD_TO_OFFICE365", MailSourceKind.MboxFiles);
        Up("PST_TO_OFFICE365", MailSourceKind.PstFile);
        Up("OST_TO_OFFICE365", MailSourceKind.PstFile);
        Up("TGZ_TO_OFFICE365", MailSourceKind.TgzArchive);
        // native NSF -> Office 365 (Graph-direct, no PST bridge)
        Register("NSF_TO_OFFICE365", () => new NsfToOffice365Converter("NSF_TO_OFFICE365"));
        // Bridges
        Register("IMAP_TO_OFFICE365", () => new ImapToOffice365Converter());
        Register("OFFICE365_TO_IMAP", () => new Office365ToImapConverter());
        Register("OFFICE365_TO_OFFICE365", () => new Office365ToOffice365Converter());
        // Same converter type as OFFICE365_TO_OFFICE365, but ForcedName is set on each new
        // instance, which is the only difference between the two ids.
        Register("OFFICETOOFFICE", () => new Office365ToOffice365Converter { ForcedName = "OFFICETOOFFICE" });
    }

    // =====================================================================
    //  Registry helpers
    // =====================================================================

    private void Register(string name, Func<IConverter> factory) => _map[name] = factory;

    /// <summary>
    /// Binds every given id to a factory that builds a PendingConverter holding the id and the
    /// reason, which LiveConverters then leaves out.
    /// </summary>
    private void RegisterPending(string reason, params string[] names)
    {
        foreach (var n in names)
        {
            var capture = n;
            var r = reason;
            _map[n] = () => new PendingConverter(capture, r);
        }
    }

    /// <summary>
    /// Registers one PipelineConverter id per row of FileMailTargets; for example, prefix MSG with
    /// row ("HTML", Html) gives MSG_TO_HTML reading MsgFiles. The foreach variables are fresh on
    /// each pass, so each closure keeps its own id and target.
    /// </summary>
    private void RegisterFileMatrix(string prefix, MailSourceKind source)
    {
        foreach (var (target, mail) in FileMailTargets)
        {
            if (prefix == "TGZ" && target == "TGZ") continue; // no TGZ -> TGZ
            var id = prefix + "_TO_" + target;
            _map[id] = () => new PipelineConverter(id, new MailPipelineSourceReader(source), mail);
        }
    }

    private void RegisterImapDownload(string id, MailTargetKind target, string? preset = null)
    {
        Register(id, () => new OptionsInjectingConverter(new ImapDownloadConverter(id, target), o =>
        {
            if (preset != null) o.CloudPreset = preset;
        }));
    }

    /// <summary>
    /// Overwrites CloudPreset only for a non-null preset, so plain _TO_IMAP ids keep a preset the
    /// job already carries, while provider ids replace it.
    /// </summary>
    internal static void ApplyPreset(JobOptions o, string? preset)
    {
        if (preset != null) o.CloudPreset = preset;
    }

    private void RegisterImapUpload(string id, MailSourceKind source, string? preset = null)
    {
        Register(id, () => new OptionsInjectingConverter(new ImapUploadConverter(id, source), o => ApplyPreset(o, preset)));
    }

    // plain IMAP plus one id per provider preset
    internal static void ForEachImapPreset(string prefix, Action<string, string?> register)
    {
        register(prefix + "_TO_IMAP", null);
        register(prefix + "_TO_GMAIL", "gmail");
        register(prefix + "_TO_GSUITE", "gsuite");
        register(prefix + "_TO_YAHOO", "yahoo");
        register(prefix + "_TO_HOTMAIL", "hotmail");
    }

    public IReadOnlyList<string> SupportedConverters => _map.Keys.OrderBy(k => k).ToList();

    // live = registered AND NOT a pending-capability placeholder
    public IReadOnlyList<string> LiveConverters =>
        SupportedConverters.Where(id => Create(id) is not PendingConverter).ToList();

    /// <summary>
    /// The factory runs on every call, so callers get a new converter each time, and LiveConverters
    /// builds one instance per id to test its type. An unknown id throws InvalidOperationException
    /// instead of returning null.
    /// </summary>
    public IConverter Create(string converterId)
    {
        if (!_map.TryGetValue(converterId, out var factory))
            throw new InvalidOperationException("Unknown converter: " + converterId);
        return factory();
    }
}

/// <summary>
/// Decorator that forwards every member to the inner converter but first runs the inject action on
/// job.Options, changing the caller's options object in place. Because it runs before Validate,
/// Estimate and RunAsync alike, the preset is set whichever call comes first, and repeating it
/// writes the same value again.
/// </summary>
internal sealed class OptionsInjectingConverter : IConverter
{
    private readonly IConverter _inner;
    private readonly Action<JobOptions> _inject;

    public OptionsInjectingConverter(IConverter inner, Action<JobOptions> inject)
    {
        _inner = inner;
        _inject = inject;
    }

    public string Name => _inner.Name;

    public void Validate(ConversionJob job)
    {
        _inject(job.Options);
        _inner.Validate(job);
    }

    public int Estimate(ConversionJob job, CancellationToken cancellationToken)
    {
        _inject(job.Options);
        return _inner.Estimate(job, cancellationToken);
    }

    public Task<JobResult> RunAsync(ConversionJob job, IProgressReporter progress, CancellationToken cancellationToken)
    {
        // Injection runs synchronously before the inner task is started, so the options are set
        // even when RunAsync is the only call made.
        _inject(job.Options);
        return _inner.RunAsync(job, progress, cancellationToken);
    }
}
