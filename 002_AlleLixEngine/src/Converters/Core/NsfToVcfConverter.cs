/*
 * Exports contacts from Notes databases (.nsf files) to vCard text, either as one .vcf per contact
 * or as one combined .vcf per database. Validate checks the input and creates the output folder.
 * RunAsync hands the synchronous Run to StaRunner. Run walks each database's AllDocuments
 * collection through DominoCom, keeps contact-like documents using IsNotesContactDoc, maps them
 * with MapNotesPersonToContact and writes them through VcfExport. A session, a database and a
 * collection are opened for each input file and released in a finally block, and each document is
 * released only after its successor has been fetched. The demo limit counts contacts across all
 * input files together.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using Aspose.Email.Mapi;
using AlleLix.Engine.Contracts;

namespace AlleLix.Engine.Converters.Core;

[SupportedOSPlatform("windows")]
public sealed class NsfToVcfConverter : IConverter
{
    public string Name => "NSF_TO_VCF";

    /// <summary>
    /// Fails early if the Domino COM layer is not ready or if the input is neither a file nor a
    /// folder. Creating the output folder here lets Run write without checking for it.
    /// </summary>
    public void Validate(ConversionJob job)
    {
        DominoCom.EnsureReady();
        if (!Directory.Exists(job.Input) && !File.Exists(job.Input))
        {
            throw new InvalidOperationException("Input not found: " + job.Input);
        }

        Directory.CreateDirectory(job.Output);
    }

    /// <summary>
    /// Returns a fixed 50 and does not look at the job.
    /// </summary>
    public int Estimate(ConversionJob job, CancellationToken cancellationToken) => 50;

    public Task<JobResult> RunAsync(ConversionJob job, IProgressReporter progress, CancellationToken ct) =>
        StaRunner.Run(() => Run(job, progress, ct), ct);

    private JobResult Run(ConversionJob job, IProgressReporter progress, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        // The lazy enumeration is turned into a list so the file count is known for the empty
        // check and for the first progress report.
        var files = EnumerateNsf(job.Input, ct).ToList();
        if (files.Count == 0)
        {
            throw new InvalidOperationException("No NSF files found");
        }

        var filesDone = 0;
        var errors = 0;
        long inputBytes = 0;
        // A DemoLimit of 0 or less means no cap. The cap is compared with filesDone, which keeps
        // counting across databases, so with a limit of 10 and 6 contacts in the first file, only
        // 4 are taken from the second.
        var limit = job.Options.DemoLimit > 0 ? job.Options.DemoLimit : int.MaxValue;
        var singleFile = VcfExport.IsSingleFile(job.Options);
        var version = VcfExport.NormalizeVersion(job.Options);

        // The first total is the number of databases. Later reports pass filesDone as both the
        // done count and the total, because the contact count is not known in advance.
        progress.ReportProgress(0, Math.Max(files.Count, 1));
        progress.Log("Info", "VCF export — " + (singleFile ? "single file" : "multiple files") + ", vCard " + version);

        foreach (var path in files)
        {
            ct.ThrowIfCancellationRequested();
            inputBytes += new FileInfo(path).Length;
            dynamic? session = null;
            dynamic? db = null;
            dynamic? folder = null;
            // In single-file mode each database gets its own buffer, so each .nsf file yields its
            // own combined .vcf.
            var combined = singleFile ? new System.Text.StringBuilder() : null;
            try
            {
                // A new session is created for each database from the job's ID file and password.
                // The finally below releases whichever of the three handles were obtained, even if
                // opening fails partway.
                session = DominoCom.CreateSession(job.Options.NotesIdPath, job.Options.NotesIdPassword);
                db = DominoCom.OpenDatabase(session, path);
                folder = db.AllDocuments;
                dynamic? doc;
                // If fetching the first document fails, the database is treated as empty rather
                // than as an error.
                try
                {
                    doc = folder.GetFirstDocument();
                }
                catch
                {
                    doc = null;
                }

                while (doc is not null)
                {
                    ct.ThrowIfCancellationRequested();
                    // Once the cap is met, the current document is released and cleared here
                    // because the try/finally below is not entered. Later databases are still
                    // opened but stop at their first document.
                    if (filesDone >= limit)
                    {
                        DominoCom.TryRelease(doc);
                        doc = null;
                        break;
                    }

                    dynamic? next;
                    // The successor is fetched before doc is released in the finally below,
                    // because GetNextDocument takes doc as its anchor. If this call fails, the
                    // walk ends after the current document.
                    try
                    {
                        next = folder.GetNextDocument(doc);
                    }
                    catch
                    {
                        next = null;
                    }

                    try
                    {
                        if (IsNotesContactDoc(doc))
                        {
                            var contact = MapNotesPersonToContact(doc!);
                            // A blank display name falls back to contact_N, where N is the
                            // invariant count so far, for example contact_7.
                            var baseName = MailPipeline.Sanitize(
                                string.IsNullOrWhiteSpace(contact.NameInfo.DisplayName)
                                    ? "contact_" + filesDone.ToString(System.Globalization.CultureInfo.InvariantCulture)
                                    : contact.NameInfo.DisplayName);
                            var text = VcfExport.ContactToVcardText(contact, version);
                            if (singleFile)
                            {
                                // A blank line separates each vCard from the one before it, and
                                // trimming makes every card end with a single line break.
                                if (combined!.Length > 0)
                                {
                                    combined.AppendLine();
                                }

                                combined.AppendLine(text.TrimEnd());
                                filesDone++;
                                progress.ReportProgress(filesDone, Math.Max(filesDone, 1), baseName);
                            }
                            else
                            {
                                var dest = VcfExport.ResolveOutputPath(job.Output, baseName, filesDone, job.Options.FileConflictMode);
                                // A null path skips this contact under the conflict mode, but it
                                // still counts toward filesDone and the limit. The continue still
                                // runs the finally, which releases doc and moves on to next.
                                if (dest == null)
                                {
                                    filesDone++;
                                    continue;
                                }

                                VcfExport.WriteVcfFile(dest, text);
                                filesDone++;
                                progress.ReportProgress(filesDone, Math.Max(filesDone, 1), Path.GetFileName(dest));
                            }
                        }
                    }
                    catch (Exception docEx)
                    {
                        // A failure on one document is logged and counted but does not stop the
                        // walk through the database.
                        errors++;
                        progress.Log("Error", docEx.Message);
                    }
                    finally
                    {
                        DominoCom.TryRelease(doc);
                        doc = next;
                    }
                }

                // Nothing is written for a database that produced no contacts. The combined file
                // is named from the .nsf file name.
                if (singleFile && combined is not null && combined.Length > 0)
                {
                    VcfExport.WriteVcfFile(
                        VcfExport.SingleOutputPath(job.Output, Path.GetFileName(path)),
                        combined.ToString());
                }
            }
            finally
            {
                // Handles are released in the reverse order of opening.
                DominoCom.TryRelease(folder);
                DominoCom.TryRelease(db);
                DominoCom.TryRelease(session);
            }
        }

        sw.Stop();
        // OutputBytes sums every .vcf in the output folder, including files that were there before
        // this job ran.
        return new JobResult
        {
            OutputPath = job.Output,
            Files = filesDone,
            DurationMs = sw.ElapsedMilliseconds,
            InputBytes = inputBytes,
            OutputBytes = Directory.EnumerateFiles(job.Output, "*.vcf").Sum(f => new FileInfo(f).Length),
            Warnings = 0,
            Errors = errors,
        };
    }

    private static bool IsNotesContactDoc(object doc)
    {
        // A missing Form item becomes an empty string. Person or Contact appearing anywhere in the
        // form name, in any case, is enough to match.
        var formName = DominoCom.ItemText(doc, "Form") ?? "";
        if (formName.Contains("Person", StringComparison.OrdinalIgnoreCase)
            || formName.Contains("Contact", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Otherwise treat as a contact if a name or email exists.
        var fullName = DominoCom.ItemText(doc, "FullName");
        var email = FirstNonEmpty(
            DominoCom.ItemText(doc, "InternetAddress"),
            DominoCom.ItemText(doc, "MailAddress"));
        // For example, a document whose form is Memo but which has a FullName item still counts as
        // a contact.
        return !string.IsNullOrWhiteSpace(fullName) || !string.IsNullOrWhiteSpace(email);
    }

    private static MapiContact MapNotesPersonToContact(object doc)
    {
        // The name fields are always assigned, possibly as empty strings. Every other property
        // stays unset when its item is blank.
        var c = new MapiContact();
        var first = DominoCom.ItemText(doc, "FirstName") ?? "";
        var last = DominoCom.ItemText(doc, "LastName") ?? "";
        var full = DominoCom.ItemText(doc, "FullName") ?? "";
        if (string.IsNullOrWhiteSpace(full))
        {
            // For example, FirstName Ana with no LastName gives the display name Ana, and both
            // blank give an empty display name.
            full = (first + " " + last).Trim();
        }

        c.NameInfo.DisplayName = full;
        c.NameInfo.GivenName = first;
        c.NameInfo.Surname = last;
        c.NameInfo.MiddleName = DominoCom.ItemText(doc, "MiddleInitial") ?? "";

        // Only the first non-blank candidate is checked for an @. A non-blank InternetAddress
        // without one leaves Email1 unset even when MailAddress or ShortName holds an address.
        var email = FirstNonEmpty(
            DominoCom.ItemText(doc, "InternetAddress"),
            DominoCom.ItemText(doc, "MailAddress"),
            DominoCom.ItemText(doc, "ShortName"));
        if (!string.IsNullOrWhiteSpace(email) && email.Contains('@'))
        {
            c.ElectronicAddresses.Email1.EmailAddress = email;
        }

        var mobile = FirstNonEmpty(
            DominoCom.ItemText(doc, "CellPhoneNumber"),
            DominoCom.ItemText(doc, "PhoneNumber_6"));
        if (!string.IsNullOrWhiteSpace(mobile))
        {
            c.Telephones.MobileTelephoneNumber = mobile;
        }

        var office = FirstNonEmpty(
            DominoCom.ItemText(doc, "OfficePhoneNumber"),
            DominoCom.ItemText(doc, "PhoneNumber"));
        if (!string.IsNullOrWhiteSpace(office))
        {
            c.Telephones.BusinessTelephoneNumber = office;
        }

        var home = DominoCom.ItemText(doc, "HomePhoneNumber") ?? "";
        if (!string.IsNullOrWhiteSpace(home))
        {
            c.Telephones.HomeTelephoneNumber = home;
        }

        var company = DominoCom.ItemText(doc, "CompanyName") ?? "";
        if (!string.IsNullOrWhiteSpace(company))
        {
            c.ProfessionalInfo.CompanyName = company;
        }

        var title = DominoCom.ItemText(doc, "JobTitle") ?? "";
        if (!string.IsNullOrWhiteSpace(title))
        {
            c.ProfessionalInfo.Title = title;
        }

        var dept = DominoCom.ItemText(doc, "Department") ?? "";
        if (!string.IsNullOrWhiteSpace(dept))
        {
            c.ProfessionalInfo.DepartmentName = dept;
        }

        var web = DominoCom.ItemText(doc, "WebSite") ?? "";
        if (!string.IsNullOrWhiteSpace(web))
        {
            c.PersonalInfo.BusinessHomePage = web;
        }

        // Each part of the office address is set on its own, so a partial address such as a city
        // alone is kept.
        var city = DominoCom.ItemText(doc, "OfficeCity") ?? "";
        var street = DominoCom.ItemText(doc, "OfficeStreetAddress") ?? "";
        var state = DominoCom.ItemText(doc, "OfficeState") ?? "";
        var zip = DominoCom.ItemText(doc, "OfficeZIP") ?? "";
        var country = DominoCom.ItemText(doc, "OfficeCountry") ?? "";
        if (!string.IsNullOrWhiteSpace(street))
        {
            c.PhysicalAddresses.WorkAddress.Street = street;
        }

        if (!string.IsNullOrWhiteSpace(city))
        {
            c.PhysicalAddresses.WorkAddress.City = city;
        }

        if (!string.IsNullOrWhiteSpace(state))
        {
            c.PhysicalAddresses.WorkAddress.StateOrProvince = state;
        }

        if (!string.IsNullOrWhiteSpace(zip))
        {
            c.PhysicalAddresses.WorkAddress.PostalCode = zip;
        }

        if (!string.IsNullOrWhiteSpace(country))
        {
            c.PhysicalAddresses.WorkAddress.Country = country;
        }

        return c;
    }

    /// <summary>
    /// Returns the first value that is not null, empty or whitespace, trimmed; for example, (null,
    /// "  ", " a@b ") gives "a@b". Returns null when no value qualifies.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values)
    {
        foreach (var v in values)
        {
            if (!string.IsNullOrWhiteSpace(v))
            {
                return v.Trim();
            }
        }

        return null;
    }

    /// <summary>
    /// A single file counts only if it has an .nsf extension. Any other file path, or a missing
    /// path, yields nothing, and Run then reports that no NSF files were found. Folders are
    /// searched without subfolders.
    /// </summary>
    private static IEnumerable<string> EnumerateNsf(string input, CancellationToken ct)
    {
        if (File.Exists(input) && input.EndsWith(".nsf", StringComparison.OrdinalIgnoreCase))
        {
            yield return input;
            yield break;
        }

        if (!Directory.Exists(input))
        {
            yield break;
        }

        foreach (var path in Directory.EnumerateFiles(input, "*.nsf", SearchOption.TopDirectoryOnly))
        {
            ct.ThrowIfCancellationRequested();
            yield return path;
        }
    }
}
