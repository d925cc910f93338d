// Stands in for Aspose.Email.Attachment, LinkedResource and their collections: a named part of a
// message held in memory (bytes, media type, Content-ID, inline flag).
using Aspose.Email.Mime;

namespace Aspose.Email;

public class Attachment
{
    public Attachment(Stream contentStream, string name)
    {
        ContentStream = ToMemory(contentStream);
        Name = name ?? "";
        ContentType = new ContentType(MimeKit.MimeTypes.GetMimeType(Name)) { Name = Name };
        ContentDisposition = new ContentDisposition();
    }

    public string Name { get; set; }

    public Stream ContentStream { get; set; }

    public ContentType ContentType { get; set; }

    public ContentDisposition ContentDisposition { get; set; }

    public string? ContentId { get; set; }

    public void Save(string path)
    {
        using var fs = File.Create(path);
        Save(fs);
    }

    public void Save(Stream stream)
    {
        var bytes = GetBytes();
        stream.Write(bytes, 0, bytes.Length);
    }

    internal byte[] GetBytes() => ReadAll(ContentStream);

    internal static MemoryStream ToMemory(Stream? stream)
        => stream as MemoryStream ?? new MemoryStream(ReadAll(stream));

    // Reads the whole stream from its start without moving a seekable stream's position.
    internal static byte[] ReadAll(Stream? stream)
    {
        if (stream is null) return Array.Empty<byte>();
        if (stream is MemoryStream ms) return ms.ToArray();
        var pos = stream.CanSeek ? stream.Position : 0;
        if (stream.CanSeek) stream.Position = 0;
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        if (stream.CanSeek) stream.Position = pos;
        return copy.ToArray();
    }
}

public class AttachmentCollection : List<Attachment> { }

/// <summary>A part the HTML body refers to by cid: (multipart/related), e.g. an embedded image.</summary>
public class LinkedResource
{
    public LinkedResource(Stream contentStream, string mediaType)
    {
        ContentStream = Attachment.ToMemory(contentStream);
        ContentType = new ContentType(mediaType);
    }

    public Stream ContentStream { get; set; }

    public ContentType ContentType { get; set; }

    public string? ContentId { get; set; }

    public void Save(Stream stream)
    {
        var bytes = Attachment.ReadAll(ContentStream);
        stream.Write(bytes, 0, bytes.Length);
    }
}

public class LinkedResourceCollection : List<LinkedResource> { }
