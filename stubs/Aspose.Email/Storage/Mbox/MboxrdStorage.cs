// Stands in for Aspose.Email.Storage.Mbox.MboxrdStorageReader / MboxrdStorageWriter: mbox files
// in the mboxrd flavour ("From " line before each message, body lines ">*From " quoted with one
// more '>'). Each message is parsed and written by MailMessage (MimeKit).
using System.Globalization;
using System.Text;
using MimeKit;

namespace Aspose.Email.Storage.Mbox;

public class MboxrdStorageReader : IDisposable
{
    private readonly Stream _stream;
    private readonly bool _ownsStream;
    private readonly byte[] _buffer = new byte[64 * 1024];
    private int _bufPos, _bufLen;
    private bool _atNextMessage, _eof;

    /// <summary>doParseMessage is accepted for the callers; every message is parsed when read.</summary>
    public MboxrdStorageReader(string path, bool doParseMessage)
        : this(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete), doParseMessage)
    {
        _ownsStream = true;
    }

    public MboxrdStorageReader(Stream stream, bool doParseMessage) => _stream = stream;

    /// <summary>The next message, or null at the end of the file. A message that does not parse
    /// throws, and the next call goes on with the message after it.</summary>
    public MailMessage? ReadNextMessage()
    {
        byte[]? line;
        if (!_atNextMessage)
        {
            // Anything before the first "From " line is not part of a message.
            while ((line = ReadLine()) != null && !IsFromLine(line)) { }
            if (line == null)
                return null;
            _atNextMessage = true;
        }
        if (_eof)
            return null;

        using var message = new MemoryStream();
        while ((line = ReadLine()) != null && !IsFromLine(line))
        {
            // mboxrd: one '>' was added in front of every ">*From " line when written.
            var quoted = line.Length > 5 && line[0] == (byte)'>' && IsFromLine(line.AsSpan(line.AsSpan().IndexOfAnyExcept((byte)'>')));
            message.Write(line, quoted ? 1 : 0, line.Length - (quoted ? 1 : 0));
        }
        if (line == null)
            _eof = true;

        // The blank line written after each message belongs to the mbox, not to the message.
        var bytes = message.ToArray();
        var len = bytes.Length;
        if (len > 0 && bytes[len - 1] == (byte)'\n') len--;
        if (len > 0 && bytes[len - 1] == (byte)'\r') len--;
        return MailMessage.Load(new MemoryStream(bytes, 0, len, false));
    }

    private static bool IsFromLine(ReadOnlySpan<byte> line) => line.StartsWith("From "u8);

    // One line including its LF (or CRLF); null at the end of the stream.
    private byte[]? ReadLine()
    {
        var line = new List<byte>(128);
        while (true)
        {
            if (_bufPos == _bufLen)
            {
                _bufLen = _stream.Read(_buffer, 0, _buffer.Length);
                _bufPos = 0;
                if (_bufLen == 0)
                    return line.Count == 0 ? null : line.ToArray();
            }
            var nl = Array.IndexOf(_buffer, (byte)'\n', _bufPos, _bufLen - _bufPos);
            var end = nl < 0 ? _bufLen : nl + 1;
            line.AddRange(_buffer.AsSpan(_bufPos, end - _bufPos));
            _bufPos = end;
            if (nl >= 0)
                return line.ToArray();
        }
    }

    public void Dispose()
    {
        if (_ownsStream)
            _stream.Dispose();
    }
}

public class MboxrdStorageWriter : IDisposable
{
    private readonly Stream _stream;

    public MboxrdStorageWriter(string path, bool append)
    {
        _stream = new FileStream(path, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read);
    }

    public void WriteMessage(MailMessage message)
    {
        using var ms = new MemoryStream();
        message.ToMime().WriteTo(new FormatOptions { NewLineFormat = NewLineFormat.Unix }, ms);

        var sender = string.IsNullOrWhiteSpace(message.From?.Address) ? "MAILER-DAEMON" : message.From.Address.Replace(' ', '_');
        var when = message.Date == default ? DateTime.UtcNow : message.Date.ToUniversalTime();
        // asctime() form, as mbox "From " lines carry it: "Tue Mar  4 09:05:00 2025".
        var asctime = when.ToString("ddd MMM ", CultureInfo.InvariantCulture) + when.Day.ToString().PadLeft(2)
                      + when.ToString(" HH:mm:ss yyyy", CultureInfo.InvariantCulture);
        var output = new MemoryStream();
        output.Write(Encoding.ASCII.GetBytes($"From {sender} {asctime}\n"));

        var text = ms.ToArray();
        var start = 0;
        while (start < text.Length)
        {
            var nl = Array.IndexOf(text, (byte)'\n', start);
            var end = nl < 0 ? text.Length : nl + 1;
            var line = text.AsSpan(start, end - start);
            if (line.Slice(line.IndexOfAnyExcept((byte)'>') is var i && i < 0 ? line.Length : i).StartsWith("From "u8))
                output.WriteByte((byte)'>');
            output.Write(line);
            start = end;
        }
        if (text.Length == 0 || text[^1] != (byte)'\n')
            output.WriteByte((byte)'\n');
        output.WriteByte((byte)'\n');

        output.Position = 0;
        output.CopyTo(_stream);
        _stream.Flush();
    }

    public void Dispose()
    {
        _stream.Dispose();
    }
}
