/*
 * Turns message blocks into Aspose.Email MailMessage objects and gives cheap header and attachment
 * previews from raw block bytes. TryLoad prefers a block's prepared .eml file and deletes it
 * afterwards; otherwise it parses RawBytes after dropping a leading envelope "From " line. The
 * block-producing readers built on Aspose's MboxrdStorageReader save each parsed message to a temp
 * .eml and deliver it as a block whose Offset is the message index, so TryLoad later loads and
 * deletes that file. Their result tells the caller whether anything was read, with a stop request
 * counted as a read.
 */
using System;
using System.IO;
using System.Text;
using Aspose.Email;
using AlleLix.Engine.Converters.Core;

namespace AlleLix.Engine.Mbox
{
    /// <summary>
    /// Builds an Aspose.Email MailMessage from a <see cref="MboxEmailBlock"/>, either from its prepared .eml file
    /// or from its raw bytes.
    /// </summary>
    internal static class MboxBlockLoader
    {
        /// <summary>
        /// Create a Aspose.Email MailMessage from a message block. Caller owns and disposes the returned message.
        /// A prepared .eml file of the block is deleted afterwards.
        /// </summary>
        public static MailMessage TryLoad(MboxEmailBlock block)
        {
            if (block == null)
                return null;

            // Kept outside the try so the finally block can delete the prepared file whether
            // loading succeeds, fails or returns early.
            string prepared = block.PreparedEmlPath;

            try
            {
                // A prepared file takes priority, and RawBytes is then not used even if present.
                if (!string.IsNullOrWhiteSpace(prepared) && File.Exists(prepared))
                {
                    MailMessage disk = MailMessage.Load(prepared, MailInternational.EmlLoadOptions());
                    // The normalizer receives the source file path here and null for messages
                    // loaded from memory.
                    EmlMimeBodyNormalizer.Normalize(disk, prepared);
                    return disk;
                }

                if (block.RawBytes == null || block.RawBytes.Length == 0)
                    return null;

                // The envelope line is removed because blocks from the line fallback still begin
                // with their "From " line. Blocks from the binary reader start after it and pass
                // through unchanged unless their first line itself starts with "From ".
                var ms = new MemoryStream(StripEnvelopeFromLine(block.RawBytes), false);
                try
                {
                    MailMessage m = MailMessage.Load(ms, MailInternational.EmlLoadOptions());
                    EmlMimeBodyNormalizer.Normalize(m, null);
                    return m;
                }
                finally
                {
                    ms?.Dispose();
                }
            }
            catch
            {
                // Any load or normalization failure gives null, which the caller cannot tell apart
                // from a null or empty block.
                return null;
            }
            finally
            {
                // The prepared file is deleted in every case, so a block with a PreparedEmlPath
                // can be loaded only once.
                if (!string.IsNullOrWhiteSpace(prepared))
                {
                    try
                    {
                        if (File.Exists(prepared))
                            File.Delete(prepared);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Drops the first line, including its LF, when the bytes start with "From "
        /// (case-sensitive), and returns the rest as a new array. Other input comes back as the
        /// same array, and null as an empty array. Example: "From a b\nSubject: y" returns
        /// "Subject: y", and a block holding only the envelope line returns an empty array.
        /// </summary>
        public static byte[] StripEnvelopeFromLine(byte[] raw)
        {
            if (raw == null || raw.Length < 5)
                return raw ?? Array.Empty<byte>();

            // Escaped separators are already unescaped by MboxBinaryReader.UnescapeMboxRdBody.
            if (raw[0] == (byte)'F' && raw[1] == (byte)'r' && raw[2] == (byte)'o' && raw[3] == (byte)'m' && raw[4] == (byte)' ')
            {
                int i = 0;
                while (i < raw.Length && raw[i] != 10)
                    i++;

                if (i < raw.Length)
                    i++;

                if (i >= raw.Length)
                    return Array.Empty<byte>();

                var payload = new byte[raw.Length - i];
                Buffer.BlockCopy(raw, i, payload, 0, payload.Length);
                return payload;
            }

            return raw;
        }

        public static string PreviewSubject(byte[] raw)
        {
            return PreviewHeader(raw, "Subject");
        }

        /// <summary>
        /// Decodes the stripped block as UTF-8 and scans header lines up to the first empty line.
        /// It returns the first header whose name matches headerName ignoring case, given with or
        /// without a trailing ':'. Continuation lines starting with a space or tab are joined with
        /// one space, so "Subject: Hello" followed by "  world" gives "Hello world". Returns ""
        /// when the header is missing or on any exception.
        /// </summary>
        public static string PreviewHeader(byte[] raw, string headerName)
        {
            if (raw == null || raw.Length == 0 || string.IsNullOrWhiteSpace(headerName))
                return "";

            try
            {
                string text = Encoding.UTF8.GetString(StripEnvelopeFromLine(raw));
                using (var reader = new StringReader(text))
                {
                    string line;
                    string value = null;
                    string prefix = headerName.TrimEnd(':') + ":";
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line.Length == 0)
                            break;

                        if (line[0] == ' ' || line[0] == '\t')
                        {
                            if (value != null)
                                value += " " + line.Trim();
                            continue;
                        }

                        // A new header line after the match ends the folded value.
                        if (value != null)
                            return value;

                        if (line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                            value = line[prefix.Length..].Trim();
                    }

                    return value ?? "";
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Heuristic over the first 64 KiB decoded as UTF-8: true if that text contains an
        /// attachment Content-Disposition or any filename= parameter, ignoring case. Parts beyond
        /// 64 KiB are not seen.
        /// </summary>
        public static bool GuessHasAttachment(byte[] raw)
        {
            if (raw == null || raw.Length == 0)
                return false;
            try
            {
                int n = Math.Min(raw.Length, 64 * 1024);
                string s = Encoding.UTF8.GetString(raw, 0, n);
                return s.Contains("Content-Disposition: attachment", StringComparison.OrdinalIgnoreCase)
                    || s.Contains("filename=", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Whole-file MBOX readers built on Aspose's MBOXRD storage reader instead of own boundary scanning.
    /// </summary>
    internal static class MboxrdPathReader
    {
        /// <summary>
        /// Reads messages with MboxrdStorageReader, passing each with its zero-based index to
        /// onMessage, which returns false to stop. When transferOwnership is false every message is
        /// disposed after the callback, even if it throws; when true, the callback owns it. Returns
        /// true if a message was delivered or the callback asked to stop, and false otherwise,
        /// including on failure before any delivery.
        /// </summary>
        public static bool TryReadAll(string path, Func<MailMessage, int, bool> onMessage, bool transferOwnership = false)
        {
            if (onMessage == null || string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return false;

            int yielded = 0;
            int consecutiveParseFailures = 0;

            try
            {
                using (var reader = new Aspose.Email.Storage.Mbox.MboxrdStorageReader(path, true))
                {
                    while (true)
                    {
                        MailMessage msg = null;
                        try
                        {
                            msg = reader.ReadNextMessage();
                        }
                        catch (Exception)
                        {
                            // A message that fails to parse is skipped; 32 failures in a row end
                            // the read, and a successful read resets the count.
                            consecutiveParseFailures++;
                            if (consecutiveParseFailures >= 32)
                                break;
                            continue;
                        }

                        if (msg == null)
                            break;

                        bool handed = false;
                        try
                        {
                            consecutiveParseFailures = 0;
                            handed = transferOwnership;
                            // A stop request counts as a read, so the caller tries no other reader
                            // that would deliver the messages again.
                            if (!onMessage(msg, yielded))
                                return true;
                            yielded++;
                        }
                        finally
                        {
                            if (!handed)
                            {
                                try { msg.Dispose(); } catch { }
                            }
                        }
                    }
                }
            }
            catch
            {
                return yielded > 0;
            }

            return yielded > 0;
        }

        /// <summary>
        /// Reads the whole MBOX file, saves each message to a temp .eml and hands on its path.
        /// </summary>
        public static bool TryReadAllAsBlocks(string path, Func<MboxEmailBlock, bool> onBlock)
        {
            // Messages are disposed after saving because TryReadAll is called without ownership
            // transfer. Offset holds the message index, not a byte offset.
            return TryReadAll(path, (mail, index) =>
            {
                string spill = null;
                try
                {
                    spill = Path.Combine(
                        Path.GetTempPath(),
                        "mboxrd_" + Guid.NewGuid().ToString("N") + ".eml");

                    mail.Save(spill, new EmlSaveOptions(MailMessageSaveType.EmlFormat));

                    return onBlock(new MboxEmailBlock
                    {
                        Offset = index,
                        PreparedEmlPath = spill
                    });
                }
                catch
                {
                    // A failed save or a throwing callback removes the temp file and returns true,
                    // so the read goes on with the next message.
                    if (!string.IsNullOrEmpty(spill))
                    {
                        try
                        {
                            if (File.Exists(spill))
                                File.Delete(spill);
                        }
                        catch
                        {
                        }
                    }

                    return true;
                }
            });
        }
    }

    /// <summary>
    /// Sequential reader using Aspose <see cref="Aspose.Email.Storage.Mbox.MboxrdStorageReader"/> over a read-only
    /// file stream; each message is saved to a temp .eml and handed on as a block.
    /// </summary>
    internal static class MbxAsposeSequentialReader
    {
        /// <summary>
        /// Same flow over a stream opened with ReadWrite and Delete sharing. Unlike
        /// MboxrdPathReader, an exception from ReadNextMessage ends the read and returns false even
        /// after messages were delivered, while a failed save or callback only skips that message.
        /// Offset holds the message index.
        /// </summary>
        public static bool TryReadAll(string path, Func<MboxEmailBlock, bool> onBlock)
        {
            if (onBlock == null || string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return false;

            int yielded = 0;

            try
            {
                using (var fs = new FileStream(
                           path,
                           FileMode.Open,
                           FileAccess.Read,
                           FileShare.ReadWrite | FileShare.Delete))
                using (var reader = new Aspose.Email.Storage.Mbox.MboxrdStorageReader(fs, false))
                {
                    MailMessage msg;
                    while ((msg = reader.ReadNextMessage()) != null)
                    {
                        string spill = Path.Combine(Path.GetTempPath(), "mbxseq_" + Guid.NewGuid().ToString("N") + ".eml");
                        try
                        {
                            msg.Save(spill, new EmlSaveOptions(MailMessageSaveType.EmlFormat));

                            // A stop request counts as a read, so the caller tries no other reader.
                            if (!onBlock(new MboxEmailBlock { Offset = yielded, PreparedEmlPath = spill }))
                                return true;

                            yielded++;
                        }
                        catch
                        {
                            // The temp file of the failed message is removed and reading goes on
                            // with the next one.
                            try
                            {
                                if (File.Exists(spill))
                                    File.Delete(spill);
                            }
                            catch
                            {
                            }
                        }
                        finally
                        {
                            // Only the saved file is handed on, so the message is disposed here.
                            msg.Dispose();
                        }
                    }
                }
            }
            catch
            {
                return false;
            }

            return yielded > 0;
        }

        /// <summary>True if the MBOXRD stream exposes at least one message (fast capability probe).</summary>
        public static bool CanReadAtLeastOne(string path)
        {
            // Any exception, including one from a null or missing path, gives false.
            try
            {
                using (var fs = new FileStream(
                           path,
                           FileMode.Open,
                           FileAccess.Read,
                           FileShare.ReadWrite | FileShare.Delete))
                using (var reader = new Aspose.Email.Storage.Mbox.MboxrdStorageReader(fs, false))
                {
                    return reader.ReadNextMessage() != null;
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
