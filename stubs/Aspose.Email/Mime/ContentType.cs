// Stands in for Aspose.Email.Mime.ContentType and ContentDisposition: the media type and the
// inline flag of an attachment or linked resource (the MIME headers themselves are MimeKit's).
namespace Aspose.Email.Mime;

public class ContentType
{
    public ContentType(string mediaType) => MediaType = mediaType;

    public string MediaType { get; set; }

    /// <summary>The name parameter (file name) of the part, if any.</summary>
    public string? Name { get; set; }
}

public class ContentDisposition
{
    public bool Inline { get; set; }
}
