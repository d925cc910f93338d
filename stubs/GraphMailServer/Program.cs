// Stands in for the Microsoft Graph v1.0 mail API (graph.microsoft.com) and the token endpoint of the
// Microsoft identity platform (login.microsoftonline.com), which can't be reached here. It serves only the
// calls the engine's GraphMailClient makes and keeps its mailboxes in memory. A bearer token names its
// mailbox; a refresh gives a new access token for the mailbox that the refresh token names.
// Start: dotnet run --project stubs/GraphMailServer -- --urls http://127.0.0.1:5081
using System.Security.Cryptography;
using MimeKit;

var builder = WebApplication.CreateBuilder(args);
// --urls (or ASPNETCORE_URLS) picks the address; without one it listens on loopback only.
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
    builder.WebHost.UseUrls("http://127.0.0.1:5081");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
var store = new Store();

// Every Graph call needs a bearer token; the token picks the mailbox the call works on.
app.Use(async (ctx, next) =>
{
    if (!ctx.Request.Path.StartsWithSegments("/v1.0"))
    {
        await next();
        return;
    }

    var auth = ctx.Request.Headers.Authorization.ToString();
    var token = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth[7..].Trim() : "";
    if (token.Length == 0)
    {
        await Error("InvalidAuthenticationToken", "Access token is empty.", 401).ExecuteAsync(ctx);
        return;
    }

    lock (store)
        ctx.Items["box"] = store.MailboxFor(token);
    await next();
});

var me = app.MapGroup("/v1.0/me");
me.MapGet("", (HttpContext ctx) =>
{
    var box = Box(ctx);
    return Results.Json(new { mail = box.Address, userPrincipalName = box.Address });
});
me.MapGet("/mailFolders", (HttpContext ctx) => ListFolders(ctx, null));
me.MapGet("/mailFolders/{id}/childFolders", (HttpContext ctx, string id) => ListFolders(ctx, id));
me.MapPost("/mailFolders", (HttpContext ctx, FolderBody body) => CreateFolder(ctx, null, body));
me.MapPost("/mailFolders/{id}/childFolders", (HttpContext ctx, string id, FolderBody body) => CreateFolder(ctx, id, body));
me.MapGet("/mailFolders/{id}", (HttpContext ctx, string id) =>
{
    lock (store)
    {
        var box = Box(ctx);
        var folder = box.Find(id);
        return folder == null ? NotFound() : Results.Json(box.Json(folder));
    }
});
me.MapGet("/mailFolders/{id}/messages", (HttpContext ctx, string id) =>
{
    lock (store)
    {
        var box = Box(ctx);
        var folder = box.Find(id);
        if (folder == null)
            return NotFound();

        // Only receivedDateTime sorts here; equal times keep the order the messages arrived in.
        var rows = box.Messages.Where(m => m.FolderId == folder.Id).OrderBy(m => m.Received).ToList();
        var order = ctx.Request.Query["$orderby"].ToString().Trim();
        if (order.EndsWith(" desc", StringComparison.OrdinalIgnoreCase))
            rows.Reverse();
        return Page(ctx, rows.Select(box.Json));
    }
});
me.MapPost("/messages", async (HttpContext ctx) =>
{
    // The client sends the whole MIME message as base64 text; Graph puts the new message in Drafts.
    var text = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
    var bytes = Convert.FromBase64String(text.Trim());
    var mime = MimeMessage.Load(new MemoryStream(bytes));
    var from = mime.From.Mailboxes.FirstOrDefault();
    lock (store)
    {
        var box = Box(ctx);
        var msg = new Message
        {
            Id = Store.NewId("M"),
            FolderId = box.Find("drafts")!.Id,
            Mime = bytes,
            Subject = mime.Subject,
            FromAddress = from?.Address,
            // A message without a Date header counts as received now.
            Received = mime.Date == DateTimeOffset.MinValue ? DateTimeOffset.UtcNow : mime.Date,
            MessageId = mime.MessageId == null ? null : $"<{mime.MessageId}>",
            HasAttachments = mime.Attachments.Any(),
        };
        box.Messages.Add(msg);
        return Results.Json(box.Json(msg), statusCode: 201);
    }
});
me.MapGet("/messages/{id}/$value", (HttpContext ctx, string id) =>
{
    lock (store)
    {
        var msg = Box(ctx).Messages.FirstOrDefault(m => m.Id == id);
        return msg == null ? NotFound() : Results.Bytes(msg.Mime, "text/plain");
    }
});
me.MapPost("/messages/{id}/move", (HttpContext ctx, string id, MoveBody body) =>
{
    lock (store)
    {
        var box = Box(ctx);
        var msg = box.Messages.FirstOrDefault(m => m.Id == id);
        var dest = box.Find(body.DestinationId!);
        if (msg == null || dest == null)
            return NotFound();

        // Graph gives a moved message a new id in its new folder.
        msg.Id = Store.NewId("M");
        msg.FolderId = dest.Id;
        return Results.Json(box.Json(msg), statusCode: 201);
    }
});
// The read state GraphMailClient sets after an upload when it is asked to.
me.MapPatch("/messages/{id}", (HttpContext ctx, string id, PatchBody body) =>
{
    lock (store)
    {
        var box = Box(ctx);
        var msg = box.Messages.FirstOrDefault(m => m.Id == id);
        if (msg == null)
            return NotFound();
        if (body.IsRead.HasValue)
            msg.IsRead = body.IsRead.Value;
        return Results.Json(box.Json(msg));
    }
});

// The refresh-token grant: any refresh token is accepted and names the mailbox of the new access token.
app.MapPost("/{tenant}/oauth2/v2.0/token", async (HttpRequest req) =>
{
    var form = await req.ReadFormAsync();
    var refresh = form["refresh_token"].ToString();
    string token;
    lock (store)
        token = store.Issue(refresh);
    return Results.Json(new { access_token = token });
});

app.Run();

Mailbox Box(HttpContext ctx) => (Mailbox)ctx.Items["box"]!;

IResult ListFolders(HttpContext ctx, string? parentId)
{
    lock (store)
    {
        var box = Box(ctx);
        var parent = parentId == null ? null : box.Find(parentId);
        if (parentId != null && parent == null)
            return NotFound();
        return Page(ctx, box.Folders.Where(f => f.ParentId == parent?.Id).Select(box.Json));
    }
}

IResult CreateFolder(HttpContext ctx, string? parentId, FolderBody body)
{
    lock (store)
    {
        var box = Box(ctx);
        var parent = parentId == null ? null : box.Find(parentId);
        if (parentId != null && parent == null)
            return NotFound();
        var name = body.DisplayName!.Trim();
        // Graph refuses a second folder of the same name under one parent.
        if (box.Folders.Any(f => f.ParentId == parent?.Id && f.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            return Error("ErrorFolderExists", "A folder with the specified name already exists.", 409);

        var folder = new Folder(Store.NewId("F"), name, parent?.Id, null);
        box.Folders.Add(folder);
        return Results.Json(box.Json(folder), statusCode: 201);
    }
}

// $top sets the page size (Graph's mail lists page by it), Prefer: odata.maxpagesize caps it, and
// @odata.nextLink carries the same query on with $skip.
static IResult Page(HttpContext ctx, IEnumerable<Dictionary<string, object?>> rows)
{
    var req = ctx.Request;
    var size = int.Parse(req.Query["$top"].ToString());
    var prefer = req.Headers["Prefer"].ToString();
    var at = prefer.IndexOf("odata.maxpagesize=", StringComparison.OrdinalIgnoreCase);
    if (at >= 0 && int.TryParse(new string(prefer[(at + 18)..].TakeWhile(char.IsDigit).ToArray()), out var max) && max > 0)
        size = Math.Min(size, max);
    var skip = int.TryParse(req.Query["$skip"], out var s) && s > 0 ? s : 0;

    var all = rows.ToList();
    var body = new Dictionary<string, object?> { ["value"] = all.Skip(skip).Take(size).Select(r => Select(ctx, r)).ToList() };
    if (skip + size < all.Count)
    {
        var query = req.Query.Where(q => q.Key != "$skip")
            .Select(q => q.Key + "=" + Uri.EscapeDataString(q.Value.ToString()))
            .Append("$skip=" + (skip + size));
        body["@odata.nextLink"] = $"{req.Scheme}://{req.Host}{req.PathBase}{req.Path}?{string.Join("&", query)}";
    }

    return Results.Json(body);
}

// $select keeps the named properties; Graph always returns the id.
static Dictionary<string, object?> Select(HttpContext ctx, Dictionary<string, object?> row)
{
    var select = ctx.Request.Query["$select"].ToString();
    if (select.Length == 0)
        return row;
    var keep = select.Split(',', StringSplitOptions.TrimEntries).ToHashSet(StringComparer.OrdinalIgnoreCase);
    return row.Where(p => p.Key == "id" || keep.Contains(p.Key)).ToDictionary();
}

static IResult Error(string code, string message, int status) =>
    Results.Json(new { error = new { code, message } }, statusCode: status);

static IResult NotFound() => Error("ErrorItemNotFound", "The specified object was not found in the store.", 404);

record FolderBody(string? DisplayName);

record MoveBody(string? DestinationId);

record PatchBody(bool? IsRead);

sealed record Folder(string Id, string Name, string? ParentId, string? WellKnown);

sealed class Message
{
    public required string Id { get; set; }
    public required string FolderId { get; set; }
    public required byte[] Mime { get; init; }
    public string? Subject { get; init; }
    public string? FromAddress { get; init; }
    public DateTimeOffset Received { get; init; }
    public string? MessageId { get; init; }
    public bool HasAttachments { get; init; }
    public bool IsRead { get; set; }
}

sealed class Mailbox
{
    public Mailbox(string name)
    {
        Address = name.Contains('@') ? name : name + "@localhost";
        // A new mailbox has the well-known folders every Graph mailbox has.
        foreach (var (display, wellKnown) in new[] { ("Inbox", "inbox"), ("Drafts", "drafts"), ("Sent Items", "sentitems"), ("Deleted Items", "deleteditems") })
            Folders.Add(new Folder(Store.NewId("F"), display, null, wellKnown));
    }

    public string Address { get; }
    public List<Folder> Folders { get; } = [];
    public List<Message> Messages { get; } = [];

    // A folder id or a well-known name such as "inbox".
    public Folder? Find(string id) =>
        Folders.FirstOrDefault(f => f.Id == id || string.Equals(f.WellKnown, id, StringComparison.OrdinalIgnoreCase));

    public Dictionary<string, object?> Json(Folder f) => new()
    {
        ["id"] = f.Id,
        ["displayName"] = f.Name,
        ["childFolderCount"] = Folders.Count(c => c.ParentId == f.Id),
        ["totalItemCount"] = Messages.Count(m => m.FolderId == f.Id),
    };

    public Dictionary<string, object?> Json(Message m) => new()
    {
        ["id"] = m.Id,
        ["receivedDateTime"] = m.Received.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
        ["subject"] = m.Subject,
        ["from"] = m.FromAddress == null ? null : new { emailAddress = new { address = m.FromAddress } },
        ["internetMessageId"] = m.MessageId,
        ["hasAttachments"] = m.HasAttachments,
        ["size"] = m.Mime.Length,
    };
}

sealed class Store
{
    private static int _next;
    private readonly Dictionary<string, Mailbox> _byName = new();
    private readonly Dictionary<string, Mailbox> _issued = new();

    public static string NewId(string kind) => kind + Interlocked.Increment(ref _next).ToString("D6");

    // A token issued by the refresh endpoint maps to its refresh token's mailbox; any other token names its own.
    public Mailbox MailboxFor(string token)
    {
        if (_issued.TryGetValue(token, out var box))
            return box;
        if (!_byName.TryGetValue(token, out box))
            _byName[token] = box = new Mailbox(token);
        return box;
    }

    public string Issue(string refreshToken)
    {
        var token = "at-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        _issued[token] = MailboxFor(refreshToken);
        return token;
    }
}
