/*
 * Streams an mbox file message by message. Separators are found by scanning raw bytes for lines
 * that begin with "From ", not by decoding text. Each message runs from the line after its
 * separator to the next separator, or less when a Content-Length header fits. It is then unescaped
 * ('>From ' to 'From '), either into a temp .eml file when over 48 MiB or in memory, and handed to
 * the callback. The scanning helpers share one FileStream and each seeks to its own offset first.
 * When nothing gets delivered, a UTF-8 line-based fallback reads the file again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace AlleLix.Engine.Mbox
{
    /// <summary>
    /// Reads MBOX files INCREMENTALLY (streaming) with binary-safe boundaries.
    /// - No UTF-8 decoding for boundary detection (works with corrupted/locked/binary-ish files)
    /// - Splits on START-OF-LINE "From " only
    /// - If Content-Length is present (common with some MBOX exports), uses it
    /// - Hands each message to a callback as soon as it is read
    /// </summary>
    internal static class MboxBinaryReader
    {
        /// <summary>
        /// Limits how far past a message start the search for the blank line that ends its headers
        /// goes. If the headers run longer than 2 MiB, no Content-Length is used and the message
        /// ends at the next separator.
        /// </summary>
        private const int MboxMaxHeaderScanBytes = 2 * 1024 * 1024;
        /// <summary>
        /// A message whose slice exceeds 48 MiB is copied to a temp .eml file instead of being read
        /// into one byte array.
        /// </summary>
        private const int MboxMaxInMemoryMessageBytes = 48 * 1024 * 1024;
        /// <summary>
        /// Used only when copying a spilled message: once a buffered line reaches 24 MiB it is
        /// written out as is, so the '&gt;From ' unescaping does not apply to that line.
        /// </summary>
        private const int MboxLongLineFlushBytes = 24 * 1024 * 1024;
        /// <summary>
        /// Returns without calling the callback for a null callback, a blank or missing path, or an
        /// empty file. The callback gets each message in file order and returns false to stop the
        /// read. Any exception other than a thread abort is caught here and logged.
        /// </summary>
        public static void ReadMboxEmailBlocksBinarySafe(string mboxPath, Func<MboxEmailBlock, bool> onBlock)
        {
            // Counts messages handed to the callback; a zero count after the loop, or when an
            // exception is caught, is what starts the line-based fallback.
            int yielded = 0;
            try
            {
                if (onBlock == null)
                    return;

                if (string.IsNullOrWhiteSpace(mboxPath) || !File.Exists(mboxPath))
                    return;

                using FileStream fs = new FileStream(mboxPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 64 * 1024, FileOptions.SequentialScan);

                long len = fs.Length;
                if (len <= 0)
                    return;

                // Offset of the first line that starts with a separator, or -1 when the file has
                // none; text before the first separator is never delivered.
                long pos = FindNextSeparatorInStream(fs, len, 0);
                if (pos < 0)
                {
                    bool fb0 = false;
                    try
                    {
                        // With no binary separator the text fallback is tried; any exception it
                        // throws is swallowed and counts as failure.
                        fb0 = ReadMboxEmailBlocksLineFallback(mboxPath, onBlock);
                    }
                    catch
                    {
                        fb0 = false;
                    }

                    if (!fb0)
                    {
                        try
                        {
                            AppLogger.Error(LogModule.Reader, "MBOX read produced 0 separators; fallback also failed: " + mboxPath);
                        }
                        catch
                        {
                        }
                    }

                    return;
                }

                // Each pass handles one message: pos is the offset of its separator line, and
                // setting pos to -1 (no later separator) ends the loop.
                while (pos >= 0 && pos < len)
                {
                    // Message start = the line after the "From ..." separator line.
                    long start = FindLineEndExclusiveInStream(fs, pos, len);
                    // A separator on the last line leaves no message bytes, so reading stops.
                    if (start >= len)
                        break;

                    // Next separator.
                    long nextSep = FindNextSeparatorInStream(fs, len, start);
                    // With no later separator the message runs to end of file.
                    long nextIndex = nextSep >= 0 ? nextSep : len;

                    long end = nextIndex;

                    // If message has Content-Length, use it (more deterministic than searching "next From " because bodies can contain From-like lines).
                    long headerEnd = FindHeaderEndInStream(fs, start, nextIndex);
                    // headerEnd is -1 when no blank line was found within the scan limit, so
                    // Content-Length is checked only for messages whose header end was found.
                    if (headerEnd > start)
                    {
                        int? cl = ParseContentLengthInStream(fs, start, headerEnd);
                        if (cl.HasValue && cl.Value > 0)
                        {
                            long bodyStart = headerEnd;
                            // Content-Length counts body bytes after the blank line. Example:
                            // headers ending at start+500 with Content-Length: 1200 give end =
                            // start+1700. That end is used only if it is not past the next
                            // separator, and any bytes between end and the next separator are not
                            // delivered.
                            long bodyEnd = bodyStart + cl.Value;
                            if (bodyEnd > bodyStart && bodyEnd <= nextIndex)
                                end = bodyEnd;
                        }
                    }

                    // end equals start when the next separator line directly follows this one, as
                    // with two consecutive "From " lines; such empty messages are skipped.
                    if (end <= start)
                    {
                        pos = nextSep;
                        continue;
                    }

                    long blockLen = end - start;

                    // Lengths beyond int range cannot be held in one byte array; they are logged
                    // and skipped before the spill check, so such messages are never delivered.
                    if (blockLen > int.MaxValue)
                    {
                        try
                        {
                            AppLogger.Warning(LogModule.Reader, "Skipping MBOX message (>2GB slice) at offset " + start);
                        }
                        catch
                        {
                        }

                        pos = nextSep;
                        continue;
                    }

                    // Large messages are streamed to disk with line-by-line '>From ' unescaping
                    // instead of being buffered whole.
                    if (blockLen > MboxMaxInMemoryMessageBytes)
                    {
                        // A fresh GUID name keeps separate reads from sharing a spill file.
                        string spillPath = Path.Combine(Path.GetTempPath(), "mboxslice_" + Guid.NewGuid().ToString("N") + ".eml");
                        try
                        {
                            CopyAndUnescapeMboxRdRangeToFile(fs, start, blockLen, spillPath);
                            // The message counts as delivered before the callback runs, so a stop
                            // request on the first message does not start the fallback. The callback
                            // returning false stops the whole read; a spilled file is then left to
                            // the callback to remove.
                            yielded++;
                            // A spilled block carries only the file path, with RawBytes null;
                            // MboxBlockLoader.TryLoad loads that file and deletes it.
                            if (!onBlock(new MboxEmailBlock { Offset = start, RawBytes = null, PreparedEmlPath = spillPath }))
                                break;

                            pos = nextSep;
                            continue;
                        }
                        catch (Exception exSpill)
                        {
                            try
                            {
                                // Any failure here, including an exception thrown by the callback,
                                // removes the partial spill file and moves on to the next message
                                // instead of ending the read.
                                if (File.Exists(spillPath))
                                    File.Delete(spillPath);
                            }
                            catch
                            {
                            }

                            try
                            {
                                AppLogger.Warning(LogModule.Reader, "Large MBOX slice spill failed offset=" + start + " len=" + blockLen + " " + exSpill.Message);
                            }
                            catch
                            {
                            }

                            pos = nextSep;
                            continue;
                        }
                    }

                    // The cast is in range because blockLen is at most MboxMaxInMemoryMessageBytes
                    // here.
                    int blockLenInt = (int)blockLen;

                    byte[] bytes = new byte[blockLenInt];
                    fs.Seek(start, SeekOrigin.Begin);

                    // Read may return fewer bytes than asked, so it loops until the slice is
                    // filled or the stream ends.
                    int readTotal = 0;
                    while (readTotal < blockLenInt)
                    {
                        int r = fs.Read(bytes, readTotal, blockLenInt - readTotal);
                        if (r <= 0)
                            break;
                        readTotal += r;
                    }

                    if (readTotal < blockLenInt)
                    {
                        try
                        {
                            AppLogger.Warning(LogModule.Reader, "MBOX message short read at offset " + start + " expected=" + blockLenInt + " got=" + readTotal);
                        }
                        catch
                        {
                        }

                        // A read that got nothing skips the message; a partial read is delivered
                        // truncated to the bytes actually read.
                        if (readTotal <= 0)
                        {
                            pos = nextSep;
                            continue;
                        }

                        Array.Resize(ref bytes, readTotal);
                    }

                    // mboxrd: strip a leading '>' escape (">From " -> "From ") from each message body line.
                    bytes = UnescapeMboxRdBody(bytes);

                    // Counted before the callback runs, so a stop request on the first message does
                    // not start the fallback.
                    yielded++;
                    // Unlike the spill path, an exception from the callback here leaves the loop
                    // and reaches the outer catch. Since yielded is already non-zero, it is only
                    // logged and the read ends.
                    if (!onBlock(new MboxEmailBlock { Offset = start, RawBytes = bytes }))
                        break;

                    pos = nextSep;
                }

                // Separators were found but every slice was skipped (empty, oversized, failed
                // spill or nothing read), so the text fallback gets a try.
                if (yielded == 0)
                {
                    bool fb = false;
                    try
                    {
                        fb = ReadMboxEmailBlocksLineFallback(mboxPath, onBlock);
                    }
                    catch
                    {
                        fb = false;
                    }

                    if (!fb)
                    {
                        try
                        {
                            AppLogger.Error(LogModule.Reader, "MBOX read delivered 0 messages; fallback also failed: " + mboxPath);
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch (ThreadAbortException)
            {
                // Thread aborts are passed on rather than handled as a read failure, so neither
                // the fallback nor the error log runs for them.
                throw;
            }
            catch (Exception ex)
            {
                bool fb = false;
                try
                {
                    // After messages were delivered the file is not read again from its start,
                    // which would deliver them twice.
                    fb = yielded == 0 && ReadMboxEmailBlocksLineFallback(mboxPath, onBlock);
                }
                catch
                {
                    fb = false;
                }

                // The error is logged only when the fallback did not run or delivered nothing.
                if (!fb)
                {
                    try
                    {
                        AppLogger.Error(LogModule.Reader, "Binary-safe MBOX read failed: " + mboxPath, ex);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Text-mode reader for when the binary scan yields nothing. It decodes the file as UTF-8
        /// with BOM detection, replacing invalid byte sequences, and starts a message at each line
        /// beginning with "From ", keeping that line in the block. Lines are rebuilt with
        /// Environment.NewLine and '&gt;From ' lines are left as they are, while lines before the
        /// first separator are dropped. Returns true only if a block was delivered before any stop
        /// request, so a stop on the first block returns false.
        /// </summary>
        private static bool ReadMboxEmailBlocksLineFallback(string mboxPath, Func<MboxEmailBlock, bool> onBlock)
        {
            if (onBlock == null)
                return false;

            if (string.IsNullOrWhiteSpace(mboxPath) || !File.Exists(mboxPath))
                return false;

            int yielded = 0;
            bool inMessage = false;
            long lineStart = 0;
            long messageStart = 0;
            var sb = new StringBuilder(64 * 1024);

            using (var fs = new FileStream(mboxPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var sr = new StreamReader(fs, Encoding.UTF8, detectEncodingFromByteOrderMarks: true))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    if (line.StartsWith("From ", StringComparison.Ordinal))
                    {
                        if (inMessage && sb.Length > 0)
                        {
                            byte[] part = Encoding.UTF8.GetBytes(sb.ToString());
                            if (!onBlock(new MboxEmailBlock { Offset = messageStart, RawBytes = part }))
                                return yielded > 0;

                            yielded++;
                            sb.Clear();
                        }

                        inMessage = true;
                        messageStart = lineStart;
                    }

                    if (inMessage)
                        sb.AppendLine(line);

                    lineStart = fs.Position;
                }

                // The last message has no following separator, so it is flushed after the loop.
                if (inMessage && sb.Length > 0)
                {
                    byte[] part = Encoding.UTF8.GetBytes(sb.ToString());
                    if (!onBlock(new MboxEmailBlock { Offset = messageStart, RawBytes = part }))
                        return yielded > 0;

                    yielded++;
                }
            }

            return yielded > 0;
        }

        /// <summary>
        /// Scans forward byte by byte from startIndex and returns the offset of the first line that
        /// starts at column 0 and passes IsMboxSeparatorLine. Returns -1 when none is left or any
        /// exception occurs. LF, CRLF and a lone CR each end a line, and if startIndex falls
        /// mid-line the rest of that line is skipped first.
        /// </summary>
        private static long FindNextSeparatorInStream(FileStream fs, long len, long startIndex)
        {
            try
            {
                if (len <= 0 || fs == null)
                    return -1;

                long start = Math.Max(0, startIndex);

                // We must find a separator line that STARTS at column 0. If startIndex is mid-line, skip to next line first.
                bool atLineStart = start == 0;
                if (!atLineStart)
                {
                    // The byte before start tells whether start is at a line start: LF or CR there
                    // means a line ended just before it.
                    fs.Seek(start - 1, SeekOrigin.Begin);

                    int prev = fs.ReadByte();
                    atLineStart = prev == 10 || prev == 13;
                }

                fs.Seek(start, SeekOrigin.Begin);

                while (fs.Position < len)
                {
                    if (!atLineStart)
                    {
                        // Skips to the end of the current partial line, since a "From " found
                        // mid-line does not count.
                        while (fs.Position < len)
                        {
                            int b = fs.ReadByte();
                            if (b < 0)
                                return -1;

                            if (b == 10)
                                break;

                            // After a CR the next byte is consumed only if it is LF; otherwise the
                            // position goes back, so a lone CR ends the line and the following
                            // byte starts the next one.
                            if (b == 13)
                            {
                                if (fs.Position < len)
                                {
                                    long p = fs.Position;
                                    if (fs.ReadByte() != 10)
                                    {
                                        fs.Seek(p, SeekOrigin.Begin);
                                    }
                                }

                                break;
                            }
                        }

                        atLineStart = true;
                        continue;
                    }

                    long lineStartPos = fs.Position;
                    // Holds at most 8192 bytes of the line, which is enough for the prefix checks
                    // in IsMboxSeparatorLine.
                    using var line = new MemoryStream(128);

                    while (fs.Position < len)
                    {
                        int b = fs.ReadByte();
                        if (b < 0)
                            break;

                        if (b == 10)
                            break;

                        if (b == 13)
                        {
                            if (fs.Position < len)
                            {
                                long p = fs.Position;
                                if (fs.ReadByte() != 10)
                                {
                                    fs.Seek(p, SeekOrigin.Begin);
                                }
                            }

                            break;
                        }

                        if (line.Length < 8192)
                        {
                            line.WriteByte((byte)b);
                        }
                        else
                        {
                            // A line over 8192 bytes is skipped to its end and the buffer emptied,
                            // so such a line is never taken as a separator.
                            while (fs.Position < len)
                            {
                                int skip = fs.ReadByte();
                                if (skip < 0)
                                    break;

                                if (skip == 10)
                                    break;

                                if (skip == 13)
                                {
                                    if (fs.Position < len)
                                    {
                                        long p = fs.Position;
                                        if (fs.ReadByte() != 10)
                                        {
                                            fs.Seek(p, SeekOrigin.Begin);
                                        }
                                    }

                                    break;
                                }
                            }

                            line.SetLength(0);
                            break;
                        }
                    }

                    byte[] lb = line.ToArray();
                    int nEnd = lb.Length;
                    if (nEnd > 0 && lb[nEnd - 1] == 13)
                        nEnd--;

                    // The returned offset points at the first byte of the separator line; the
                    // caller steps over that line with FindLineEndExclusiveInStream.
                    if (IsMboxSeparatorLine(lb, 0, nEnd))
                        return lineStartPos;

                    atLineStart = true;
                }
            }
            catch
            {
            }

            return -1;
        }

        /// <summary>
        /// Returns the offset just past the terminator of the line starting at lineStart: past an
        /// LF, past a CRLF pair, or past a lone CR. A line with no terminator ends at len, and any
        /// exception also gives len, which makes the main loop stop. Example: "From x\r\nA" at
        /// offset 0 returns 8.
        /// </summary>
        private static long FindLineEndExclusiveInStream(FileStream fs, long lineStart, long len)
        {
            try
            {
                if (lineStart < 0)
                    return 0;

                if (lineStart >= len)
                    return len;

                fs.Seek(lineStart, SeekOrigin.Begin);

                while (fs.Position < len)
                {
                    int b = fs.ReadByte();
                    if (b < 0)
                        return fs.Position;

                    if (b == 10)
                        return fs.Position;

                    if (b == 13)
                    {
                        long p = fs.Position;
                        if (p < len)
                        {
                            int nb = fs.ReadByte();
                            if (nb != 10)
                            {
                                fs.Seek(p, SeekOrigin.Begin);
                            }
                        }

                        return fs.Position;
                    }
                }

                return fs.Position;
            }
            catch
            {
                return len;
            }
        }

        /// <summary>
        /// Reads up to MboxMaxHeaderScanBytes from start, never past maxExclusive (the next
        /// separator or end of file), and returns the file offset of the first body byte after the
        /// blank line. Returns -1 when no blank line is found, fewer than two bytes are read, or an
        /// exception occurs.
        /// </summary>
        private static long FindHeaderEndInStream(FileStream fs, long start, long maxExclusive)
        {
            try
            {
                if (maxExclusive <= start || fs == null)
                    return -1;

                long endLimit = maxExclusive;
                if ((endLimit - start) > MboxMaxHeaderScanBytes)
                    endLimit = start + MboxMaxHeaderScanBytes;

                int headerScanCount = (int)(endLimit - start);
                if (headerScanCount <= 0)
                    return -1;

                byte[] header = new byte[headerScanCount];
                fs.Seek(start, SeekOrigin.Begin);

                int readTotal = 0;
                while (readTotal < headerScanCount)
                {
                    int r = fs.Read(header, readTotal, headerScanCount - readTotal);
                    if (r <= 0)
                        break;
                    readTotal += r;
                }

                if (readTotal < 2)
                    return -1;

                // FindHeaderEnd works on buffer indexes, so start is added back to get a file
                // offset.
                int headerEnd = FindHeaderEnd(header, 0, readTotal);
                if (headerEnd > 0)
                    return start + headerEnd;
            }
            catch
            {
            }

            return -1;
        }

        /// <summary>
        /// Writes one buffered line, which holds no LF, dropping a single leading '&gt;' when it is
        /// followed by "From ", then writes an LF. A trailing CR stays in the output and is only
        /// ignored for the length test. Example: "&gt;From x\r" is written as "From x\r\n".
        /// </summary>
        private static void FlushMboxRdLineToStream(FileStream outFs, MemoryStream line)
        {
            if (outFs == null || line == null)
                return;

            // GetBuffer avoids a copy; its array can be longer than the data, so only line.Length
            // bytes are used.
            byte[] lb = line.GetBuffer();
            int n = (int)line.Length;
            int segEnd = n;
            if (segEnd > 0 && lb[segEnd - 1] == 13)
                segEnd--;

            bool esc = segEnd >= 6 && lb[0] == (byte)'>'
                       && lb[1] == (byte)'F' && lb[2] == (byte)'r' && lb[3] == (byte)'o' && lb[4] == (byte)'m' && lb[5] == (byte)' ';

            int start = esc ? 1 : 0;
            if (n > start)
                outFs.Write(lb, start, n - start);

            outFs.WriteByte(10);
        }

        /// <summary>
        /// Copies length bytes from start into destPath, handing each LF-terminated line to
        /// FlushMboxRdLineToStream for unescaping. A last line without LF is flushed too and gains
        /// an LF. A zero or negative length gives an empty file.
        /// </summary>
        private static void CopyAndUnescapeMboxRdRangeToFile(FileStream fs, long start, long length, string destPath)
        {
            if (fs == null || string.IsNullOrEmpty(destPath))
                return;

            if (length <= 0)
            {
                using (var z = new FileStream(destPath, FileMode.Create, FileAccess.Write))
                {
                }

                return;
            }

            fs.Seek(start, SeekOrigin.Begin);
            long bendExclusive = start + length;

            using (var outFs = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024))
            {
                var line = new MemoryStream(8 * 1024);
                while (fs.Position < bendExclusive)
                {
                    int b = fs.ReadByte();
                    if (b < 0)
                        break;

                    if (b != 10)
                    {
                        // A line that has reached MboxLongLineFlushBytes is written raw: the
                        // buffered part, the current byte, then everything up to and including the
                        // next LF, with no '>From ' check.
                        if (line.Length >= MboxLongLineFlushBytes)
                        {
                            line.Position = 0;
                            line.CopyTo(outFs);
                            line.SetLength(0);
                            outFs.WriteByte((byte)b);

                            while (fs.Position < bendExclusive)
                            {
                                int r = fs.ReadByte();
                                if (r < 0) break;
                                outFs.WriteByte((byte)r);
                                if (r == 10) break;
                            }
                        }
                        else
                        {
                            line.WriteByte((byte)b);
                        }

                        continue;
                    }

                    // The LF that ends the line is not buffered; the flush writes its own LF.
                    FlushMboxRdLineToStream(outFs, line);
                    line.SetLength(0);
                }

                if (line.Length > 0)
                    FlushMboxRdLineToStream(outFs, line);
            }
        }

        /// <summary>
        /// Reads the header bytes in one Read call, decodes them as ASCII and returns the number
        /// from the first Content-Length header line, matched ignoring case. Returns null on a
        /// short read, no match, a value too large for int, or any exception.
        /// </summary>
        private static int? ParseContentLengthInStream(FileStream fs, long headerStart, long headerEnd)
        {
            try
            {
                if (headerEnd <= headerStart || fs == null)
                    return null;

                long len = headerEnd - headerStart;
                if (len > int.MaxValue)
                    return null;

                int n = (int)len;
                byte[] headerBytes = new byte[n];
                fs.Seek(headerStart, SeekOrigin.Begin);
                if (fs.Read(headerBytes, 0, n) != n)
                    return null;

                string headers = Encoding.ASCII.GetString(headerBytes);
                // Multiline mode lets ^ and $ match at each line. Here $ matches before the LF and
                // \s* takes the CR, so "Content-Length: 1200\r\n" gives 1200.
                var m = Regex.Match(headers, @"(?im)^Content-Length\s*:\s*(\d+)\s*$");
                if (!m.Success)
                    return null;

                if (!int.TryParse(m.Groups[1].Value, out int cl))
                    return null;

                return cl;
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Returns the index just past the first blank line in bytes from start up to maxExclusive,
        /// where a blank line is LF LF or CR LF CR LF; returns -1 if there is none. Examples: "A:
        /// b\n\nX" gives 6 and "A: b\r\n\r\nX" gives 8.
        /// </summary>
        private static int FindHeaderEnd(byte[] bytes, int start, int maxExclusive)
        {
            try
            {
                // Look for CRLFCRLF or LFLF
                for (int i = start; i < maxExclusive - 1; i++)
                {
                    if (bytes[i] == 10 && bytes[i + 1] == 10)
                        return i + 2;

                    if (i < maxExclusive - 3 && bytes[i] == 13 && bytes[i + 1] == 10 && bytes[i + 2] == 13 && bytes[i + 3] == 10)
                        return i + 4;
                }
            }
            catch
            {
            }

            return -1;
        }

        /// <summary>
        /// True when the line starts with "From " (case-sensitive) or, ignoring case, with "From
        /// MAILER-DAEMON". The second test only adds lines whose first five bytes differ from "From
        /// " in letter case. Count is the line length without its terminator, and a line shorter
        /// than five bytes never matches.
        /// </summary>
        private static bool IsMboxSeparatorLine(byte[] bytes, int start, int count)
        {
            try
            {
                if (bytes == null)
                    return false;

                if (count < 5)
                    return false;

                if (start < 0 || start + count > bytes.Length)
                    return false;

                // Most MBOX use "From " at start
                if (bytes[start] == (byte)'F'
                    && bytes[start + 1] == (byte)'r'
                    && bytes[start + 2] == (byte)'o'
                    && bytes[start + 3] == (byte)'m'
                    && bytes[start + 4] == (byte)' ')
                {
                    return true;
                }

                // Some nonstandard variants; still start-of-line only because caller checked column 0
                string asciiPrefix = Encoding.ASCII.GetString(bytes, start, count);
                if (asciiPrefix.StartsWith("From MAILER-DAEMON", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Works on one whole in-memory message and returns a new array, or raw itself when raw is
        /// null or empty or an exception occurs.
        /// </summary>
        private static byte[] UnescapeMboxRdBody(byte[] raw)
        {
            // mboxrd writers escape body lines starting with "From " by prefixing ">".
            // We strip ONE level: a line starting with ">From " becomes "From ".
            // Line endings are kept as they are.
            try
            {
                if (raw == null || raw.Length == 0)
                    return raw;

                using var ms = new MemoryStream(raw.Length);
                int segStart = 0;
                int i = 0;
                // The loop runs to i == raw.Length so a last line without LF is still handled;
                // when raw ends with LF, that final pass finds an empty segment and writes
                // nothing.
                while (i <= raw.Length)
                {
                    // End of a line (LF) or end of the buffer.
                    bool atEnd = i == raw.Length;
                    bool isBareLf = !atEnd && raw[i] == 10;
                    if (!atEnd && !isBareLf)
                    {
                        i++;
                        continue;
                    }

                    int segEndIncl = atEnd ? i : i + 1;
                    int segLen = segEndIncl - segStart;
                    // The LF and CR are trimmed only for the length test; the copy below still
                    // includes them. Example: ">From x\r\n" has segLen 7, is escaped and is
                    // written as "From x\r\n", while ">>From x" is not changed because its second
                    // byte is '>'.
                    if (segLen > 0 && raw[segStart + segLen - 1] == 10) segLen--;
                    if (segLen > 0 && raw[segStart + segLen - 1] == 13) segLen--;

                    bool escaped = false;
                    // Line starting with exactly one ">" followed by "From ".
                    if (segLen >= 6
                        && raw[segStart] == (byte)'>'
                        && raw[segStart + 1] == (byte)'F' && raw[segStart + 2] == (byte)'r' && raw[segStart + 3] == (byte)'o'
                        && raw[segStart + 4] == (byte)'m' && raw[segStart + 5] == (byte)' ')
                    {
                        escaped = true;
                    }

                    int copyStart = segStart + (escaped ? 1 : 0);
                    int copyLen = segEndIncl - copyStart;
                    if (copyLen > 0)
                        ms.Write(raw, copyStart, copyLen);

                    segStart = i + 1;
                    i++;
                }

                return ms.ToArray();
            }
            catch
            {
                return raw;
            }
        }
    }
}
