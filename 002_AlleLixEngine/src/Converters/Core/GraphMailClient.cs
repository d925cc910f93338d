/*
 * Talks to the Microsoft Graph v1.0 mail endpoints over one HttpClient. It reads the signed-in
 * user's address, walks the folder tree, pages message ids and previews, downloads raw MIME,
 * resolves or creates folder paths, uploads MIME into a folder and gathers duplicate-check keys
 * for a folder. Every request passes through SendWithRefreshAsync, which rebuilds the request for
 * each attempt with the current bearer token, refreshes the token after a 401 when a refresh token
 * exists, and backs off on 429, 503 or 504. GetJsonAsync turns any non-success into null, so most
 * readers treat a failure as an empty result or the end of paging. The access token is shared
 * mutable state: TryRefreshTokenAsync replaces it, and every request built after that reads the
 * new value.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace AlleLix.Engine.Converters.Core;

// Direct MS Graph v1.0 client with refresh-on-401 for long-running runs.
public sealed class GraphMailClient : IDisposable
{
    /// <summary>
    /// Owned by this instance and released by Dispose. The five-minute timeout set in the
    /// constructor applies to every call, including the token refresh POST.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Not readonly because TryRefreshTokenAsync replaces it. Each request copies it when the
    /// request is built, so a refresh reaches every later attempt and call.
    /// </summary>
    private string _accessToken;
    /// <summary>
    /// Never changes after construction. When it is null or blank, a 401 is returned to the caller
    /// without a retry, and EnsureFreshTokenAsync returns false.
    /// </summary>
    private readonly string _refreshToken;
    /// <summary>
    /// Sent as client_id in the refresh-token form.
    /// </summary>
    private readonly string _clientId = "00000000-0000-0000-0000-000000000000";
    /// <summary>
    /// Tenant segment of the token endpoint path, placed between LoginBaseUrl and
    /// /oauth2/v2.0/token.
    /// </summary>
    private readonly string _tenant = "common";
    // Read once per process, so runs and tests can point the client at the stand-in in
    // stubs/GraphMailServer; unset means the real Microsoft addresses.
    private static readonly string GraphBaseUrl = BaseUrl("ALLELIX_GRAPH_BASE_URL", "https://graph.microsoft.com");
    /// <summary>
    /// Host for the token endpoint. It follows the same override rule as GraphBaseUrl, using its
    /// own environment variable.
    /// </summary>
    private static readonly string LoginBaseUrl = BaseUrl("ALLELIX_GRAPH_LOGIN_URL", "https://login.microsoftonline.com");

    private static string BaseUrl(string variable, string fallback)
    {
        string value = Environment.GetEnvironmentVariable(variable);
        return string.IsNullOrWhiteSpace(value) ? fallback : value.TrimEnd('/');
    }

    public GraphMailClient(string accessToken, string refreshToken = null)
    {
        // Without an access token no call could authenticate, so construction fails at once
        // instead of failing later at the first request.
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            throw new InvalidOperationException(
                "Office 365 Graph access token is required.");
        }

        _accessToken = accessToken;
        _refreshToken = refreshToken;
        // Sets the default header for requests sent without their own header, such as the token
        // refresh POST. Graph requests carry their own Authorization header, which BuildAttempt
        // sets again on each attempt.
        _http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        _http.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Bearer", _accessToken);
    }

    /// <summary>
    /// Disposing the HttpClient makes any later call on this instance fail.
    /// </summary>
    public void Dispose() => _http.Dispose();

    /// <summary>
    /// Optional. Only SendWithRefreshAsync writes to it, to log throttling waits, and when it is
    /// null the waits happen silently.
    /// </summary>
    public IProgressReporter Progress { get; set; }

    /// <summary>Returns the signed-in account mailbox address, or null if it cannot be resolved.</summary>
    public async Task<string> GetUserEmailAsync(CancellationToken ct)
    {
        using JsonDocument doc = await GetJsonAsync(
            $"{GraphBaseUrl}/v1.0/me",
            ct);
        // A null document means the request ended in a non-success status after any retries, so
        // the address counts as unresolved.
        if (doc == null) return null;

        JsonElement root = doc.RootElement;
        // The mail property is preferred. When it is missing, not a string, or blank, the method
        // falls through to userPrincipalName.
        if (root.TryGetProperty("mail", out JsonElement mail)
            && mail.ValueKind == JsonValueKind.String)
        {
            string value = mail.GetString();
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        if (root.TryGetProperty("userPrincipalName", out JsonElement upn)
            && upn.ValueKind == JsonValueKind.String)
        {
            // Unlike mail, this value is returned without a blank check, so an empty string can
            // come back.
            return upn.GetString();
        }

        return null;
    }

    /// <summary>All mail folders (including nested).</summary>
    public async Task<List<GraphMailFolder>> ListAllMailFoldersAsync(CancellationToken ct)
    {
        // Filled by ListChildFoldersAsync in depth-first pre-order, so a parent always comes
        // before its children and paths use '/' between levels.
        var result = new List<GraphMailFolder>();
        // An empty parent path makes top-level folders use their bare displayName as their path.
        await ListChildFoldersAsync(
            $"{GraphBaseUrl}/v1.0/me/mailFolders?$top=50",
            "",
            result,
            ct);
        return result;
    }

    private async Task ListChildFoldersAsync(string url, string parentPath, List<GraphMailFolder> into, CancellationToken ct)
    {
        string next = url;
        while (!string.IsNullOrEmpty(next))
        {
            using JsonDocument doc = await GetJsonAsync(next, ct);
            if (doc == null) break;

            JsonElement root = doc.RootElement;
            if (!root.TryGetProperty("value", out JsonElement value)
                || value.ValueKind != JsonValueKind.Array)
            {
                break;
            }

            foreach (JsonElement folder in value.EnumerateArray())
            {
                // A folder without an id or displayName is skipped entirely, and none of its
                // children are visited.
                string id = folder.TryGetProperty("id", out JsonElement idEl) ? idEl.GetString() : null;
                string displayName = folder.TryGetProperty("displayName", out JsonElement nameEl)
                    ? nameEl.GetString()
                    : null;
                if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(displayName))
                {
                    continue;
                }

                // A parent path "Inbox" and a child named "Projects" give "Inbox/Projects".
                string path = string.IsNullOrEmpty(parentPath)
                    ? displayName
                    : $"{parentPath}/{displayName}";

                // Stays 0 when totalItemCount is absent or does not fit an Int32.
                int total = 0;
                if (folder.TryGetProperty("totalItemCount", out JsonElement tc)
                    && tc.TryGetInt32(out int totalValue))
                {
                    total = totalValue;
                }

                // The folder is added before its children are fetched, which keeps the
                // parent-first order.
                into.Add(new GraphMailFolder(id, path, total));

                // The child count only decides whether to make the extra childFolders request.
                // When it is missing it counts as 0, and no recursion happens.
                int children = 0;
                if (folder.TryGetProperty("childFolderCount", out JsonElement ccEl)
                    && ccEl.TryGetInt32(out int childValue))
                {
                    children = childValue;
                }

                if (children > 0)
                {
                    // The id is escaped because it is placed in the URL path. Each child level is
                    // paged 50 folders at a time, like the root level.
                    string childUrl =
                        $"{GraphBaseUrl}/v1.0/me/mailFolders/{Uri.EscapeDataString(id)}/childFolders?$top=50";
                    await ListChildFoldersAsync(childUrl, path, into, ct);
                }
            }

            // The next link is a complete URL and is requested as-is. A missing or non-string link
            // ends this level's loop.
            next = root.TryGetProperty("@odata.nextLink", out JsonElement nextLink)
                && nextLink.ValueKind == JsonValueKind.String
                ? nextLink.GetString()
                : null;
        }
    }

    /// <summary>
    /// Enumerates every message in a folder, oldest-first, paged via Microsoft Graph
    /// (<c>$orderby=receivedDateTime asc</c>). Yields one id + subject pair per mail without
    /// downloading MIME. Each page requests <c>odata.maxpagesize</c> equal to the page size.
    /// </summary>
    public async IAsyncEnumerable<(string Id, string Subject)> EnumerateMessageIdsAsync(
        string folderId, int pageSize, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        // pageSize goes into both $top and the Prefer header. Ascending receivedDateTime order
        // makes the stream run oldest-first.
        string url =
            $"{GraphBaseUrl}/v1.0/me/mailFolders/{Uri.EscapeDataString(folderId)}/messages"
            + "?$select=id,subject"
            + $"&$top={pageSize}"
            + "&$orderby=receivedDateTime asc";

        while (!string.IsNullOrEmpty(url))
        {
            // Built by hand instead of through GetJsonAsync so it can carry the Prefer and
            // ConsistencyLevel headers. BuildAttempt copies every header except Authorization onto
            // each retry.
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
            req.Headers.TryAddWithoutValidation("Prefer", $"odata.maxpagesize={pageSize}");
            req.Headers.TryAddWithoutValidation("ConsistencyLevel", "eventual");

            using HttpResponseMessage res = await SendWithRefreshAsync(req, ct);
            // After a non-success the caller sees the same thing as a folder that has run out of
            // messages. Items from earlier pages have already been yielded.
            if (!res.IsSuccessStatusCode)
            {
                // Treat a hard failure as end-of-stream rather than throwing mid-iteration.
                yield break;
            }

            // The response was sent with ResponseHeadersRead, so the body is parsed straight from
            // the network stream.
            await using Stream stream = await res.Content.ReadAsStreamAsync(ct);
            using JsonDocument doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct);
            JsonElement root = doc.RootElement;

            if (root.TryGetProperty("value", out JsonElement value)
                && value.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement msg in value.EnumerateArray())
                {
                    // Messages without an id are dropped, because the id is what later MIME
                    // downloads need.
                    string id = msg.TryGetProperty("id", out JsonElement idEl) ? idEl.GetString() : null;
                    if (string.IsNullOrWhiteSpace(id))
                    {
                        continue;
                    }

                    // The subject may be null when Graph omits it.
                    string subject = msg.TryGetProperty("subject", out JsonElement subEl) ? subEl.GetString() : null;
                    yield return (id, subject);
                }
            }

            // A new request is built for each page, so the Prefer and ConsistencyLevel headers are
            // sent again with the next link.
            url = root.TryGetProperty("@odata.nextLink", out JsonElement nextLink)
                  && nextLink.ValueKind == JsonValueKind.String
                ? nextLink.GetString()
                : null;
        }
    }

    /// <summary>
    /// Fetches a handful of messages from a single Graph folder with subject + sender only
    /// (no bodies, no full MIME). Returns at most <paramref name="top"/> messages ordered
    /// most-recent-first.
    /// </summary>
    public async Task<List<GraphMessagePreview>> PeekFolderMessagesAsync(
        string folderId,
        int top,
        CancellationToken ct)
    {
        // Keeps the request between 1 and 50 messages. For example, 0 becomes 1 and 200 becomes
        // 50.
        top = Math.Clamp(top, 1, 50);
        string url =
            $"{GraphBaseUrl}/v1.0/me/mailFolders/{Uri.EscapeDataString(folderId)}/messages"
            + $"?$select=id,subject,from,receivedDateTime&$top={top}&$orderby=receivedDateTime desc";

        // An empty list is returned on a failed request or an unexpected response shape, so
        // callers never receive null.
        var list = new List<GraphMessagePreview>();
        using JsonDocument doc = await GetJsonAsync(url, ct);
        if (doc == null)
        {
            return list;
        }

        JsonElement root = doc.RootElement;
        if (!root.TryGetProperty("value", out JsonElement value) || value.ValueKind != JsonValueKind.Array)
        {
            return list;
        }

        foreach (JsonElement msg in value.EnumerateArray())
        {
            string id = msg.TryGetProperty("id", out JsonElement idEl) ? idEl.GetString() : null;
            if (string.IsNullOrWhiteSpace(id))
            {
                continue;
            }

            string subject = msg.TryGetProperty("subject", out JsonElement subEl) ? subEl.GetString() : null;

            // The sender comes from from.emailAddress.address. If any level is missing or the
            // address is not a string, it stays null.
            string sender = null;
            if (msg.TryGetProperty("from", out JsonElement fromEl)
                && fromEl.TryGetProperty("emailAddress", out JsonElement addrEl)
                && addrEl.TryGetProperty("address", out JsonElement sEl)
                && sEl.ValueKind == JsonValueKind.String)
            {
                sender = sEl.GetString();
            }

            // Stays null when the field is absent or cannot be parsed, instead of defaulting to
            // some date.
            DateTimeOffset? received = null;
            if (msg.TryGetProperty("receivedDateTime", out JsonElement recvEl)
                && recvEl.ValueKind == JsonValueKind.String
                && DateTimeOffset.TryParse(recvEl.GetString(), out DateTimeOffset parsed))
            {
                received = parsed;
            }

            list.Add(new GraphMessagePreview(id, subject, sender, received));
        }

        return list;
    }

    /// <summary>Returns the raw MIME bytes for a message by Graph id (GET /me/messages/{id}/$value),
    /// or null if the request does not succeed.</summary>
    public async Task<byte[]> GetMessageMimeAsync(string messageId, CancellationToken ct)
    {
        // Messages are addressed by id under /me/messages, so no folder id is needed. $value asks
        // for the raw MIME instead of JSON.
        string url = $"{GraphBaseUrl}/v1.0/me/messages/{Uri.EscapeDataString(messageId)}/$value";
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);

        using HttpResponseMessage res = await SendWithRefreshAsync(req, ct);
        // Any failure left after the retries, such as an unknown id, becomes null instead of an
        // exception.
        if (!res.IsSuccessStatusCode)
        {
            return null;
        }

        // The whole message is loaded into memory.
        return await res.Content.ReadAsByteArrayAsync(ct);
    }

    /// <summary>
    /// Idempotent lookup-or-create for a (possibly nested) mailbox folder path. Slash-separated
    /// segments are walked level-by-level; existing folders are matched case-insensitively by
    /// displayName, and any missing level is created with a POST.
    /// Returns the leaf folder's Graph id, or throws if the chain can't be resolved.
    /// </summary>
    public async Task<string> ResolveOrCreateFolderPathAsync(string displayPath, CancellationToken ct)
    {
        // A null path means the Inbox. Both slash kinds separate levels, and entries are trimmed
        // and empties removed. For example, " A / /B\C " gives ["A","B","C"].
        string path = displayPath ?? "Inbox";
        string[] parts = path.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // A path such as "" or "///" splits into no parts, so it is treated as the Inbox.
        if (parts.Length == 0)
        {
            parts = new[] { "Inbox" };
        }

        // The well-known Inbox is a special path Graph resolves directly without listing children.
        if (parts.Length == 1 && parts[0].Equals("Inbox", StringComparison.OrdinalIgnoreCase))
        {
            using JsonDocument doc = await GetJsonAsync(
                $"{GraphBaseUrl}/v1.0/me/mailFolders/inbox", ct);
            // If the well-known lookup fails or returns no usable id, the Inbox is searched by
            // name among the top-level folders, like any other path.
            if (doc != null && doc.RootElement.TryGetProperty("id", out JsonElement idEl) &&
                idEl.ValueKind == JsonValueKind.String)
            {
                string id = idEl.GetString();
                if (!string.IsNullOrWhiteSpace(id)) return id;
            }
            // Fall through to the general path below.
        }

        // A null parentId makes the first level search and create among the top-level mail
        // folders.
        string parentId = null;
        string leafId = null;
        foreach (string part in parts)
        {
            // An existing folder is reused, so repeating a call with the same path creates nothing
            // new. A level is created only when no sibling matches its name.
            string childId = await FindChildFolderIdAsync(parentId, part, ct);
            if (string.IsNullOrEmpty(childId))
            {
                childId = await CreateChildFolderAsync(parentId, part, ct);
            }

            // Levels created before the failing segment remain in the mailbox after the throw.
            if (string.IsNullOrEmpty(childId))
            {
                throw new InvalidOperationException($"Could not resolve or create Graph folder '{part}'.");
            }

            // Each resolved level becomes the parent of the next segment. After the loop, leafId
            // holds the id of the last segment.
            parentId = childId;
            leafId = childId;
        }

        return leafId;
    }

    /// <summary>
    /// Pages through one level 50 folders at a time and returns the id of the first folder whose
    /// name matches case-insensitively. A failed page returns null, which the caller treats as "not
    /// found" and answers with a create.
    /// </summary>
    private async Task<string> FindChildFolderIdAsync(string parentId, string displayName, CancellationToken ct)
    {
        string url = parentId == null
            ? $"{GraphBaseUrl}/v1.0/me/mailFolders?$top=50&$select=id,displayName"
            : $"{GraphBaseUrl}/v1.0/me/mailFolders/{Uri.EscapeDataString(parentId)}/childFolders?$top=50&$select=id,displayName";

        while (!string.IsNullOrEmpty(url))
        {
            using JsonDocument doc = await GetJsonAsync(url, ct);
            if (doc == null)
            {
                return null;
            }

            JsonElement root = doc.RootElement;
            if (root.TryGetProperty("value", out JsonElement value) && value.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement folder in value.EnumerateArray())
                {
                    string name = folder.TryGetProperty("displayName", out JsonElement n) ? n.GetString() : null;
                    if (name != null && name.Equals(displayName, StringComparison.OrdinalIgnoreCase))
                    {
                        // A matching folder that has no id also yields null, so the caller goes on
                        // to create the folder.
                        return folder.TryGetProperty("id", out JsonElement idEl)
                            ? idEl.GetString()
                            : null;
                    }
                }
            }

            url = root.TryGetProperty("@odata.nextLink", out JsonElement nextLink) &&
                  nextLink.ValueKind == JsonValueKind.String
                ? nextLink.GetString()
                : null;
        }

        return null;
    }

    /// <summary>
    /// Posts to the top-level folder list when parentId is null, and otherwise to the parent's
    /// childFolders. Returns null on a non-success response or when the response has no id.
    /// </summary>
    private async Task<string> CreateChildFolderAsync(string parentId, string displayName, CancellationToken ct)
    {
        string url = parentId == null
            ? $"{GraphBaseUrl}/v1.0/me/mailFolders"
            : $"{GraphBaseUrl}/v1.0/me/mailFolders/{Uri.EscapeDataString(parentId)}/childFolders";

        // The anonymous type serializes to {"displayName":"<name>"}, because the property name is
        // taken from the variable name.
        string body = JsonSerializer.Serialize(new { displayName });
        using var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json")
        };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);

        using HttpResponseMessage res = await SendWithRefreshAsync(req, ct);
        if (!res.IsSuccessStatusCode)
        {
            return null;
        }

        await using Stream stream = await res.Content.ReadAsStreamAsync(ct);
        using JsonDocument doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct);
        return doc.RootElement.TryGetProperty("id", out JsonElement idEl)
            ? idEl.GetString()
            : null;
    }

    /// <summary>
    /// POST /me/messages with a base64-encoded MIME payload creates the message; then POST
    /// /me/messages/{id}/move shifts it into the destination folder. Optionally sets read state.
    /// </summary>
    public async Task UploadMimeMessageAsync(byte[] emlBytes, string destinationFolderId, bool? isRead,
        CancellationToken ct)
    {
        // Both checks run before any request is sent, so invalid input never leaves a partial
        // message in the mailbox.
        if (emlBytes == null || emlBytes.Length == 0)
        {
            throw new InvalidOperationException("Empty MIME payload.");
        }

        if (string.IsNullOrWhiteSpace(destinationFolderId))
        {
            throw new InvalidOperationException("destinationFolderId is required.");
        }

        // The MIME create call takes the message as base64 text, which is sent as a text/plain
        // body below.
        string encoded = Convert.ToBase64String(emlBytes);

        string newId;
        using (var createReq = new HttpRequestMessage(HttpMethod.Post, $"{GraphBaseUrl}/v1.0/me/messages"))
        {
            createReq.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
            // ASCII encoding is enough here because base64 output uses only ASCII characters.
            createReq.Content = new ByteArrayContent(Encoding.ASCII.GetBytes(encoded));
            createReq.Content.Headers.ContentType = new MediaTypeHeaderValue("text/plain");

            using HttpResponseMessage createRes = await SendWithRefreshAsync(createReq, ct);
            // The body is read before the status check so that a failure message can include
            // Graph's error text.
            string createBody = await createRes.Content.ReadAsStringAsync(ct);
            if (!createRes.IsSuccessStatusCode)
            {
                throw new InvalidOperationException(
                    $"Graph MIME create failed: {(int)createRes.StatusCode} {createBody}");
            }

            using JsonDocument created = JsonDocument.Parse(createBody);
            // The created message's id is needed to address the move request that follows.
            string newId2 = created.RootElement.TryGetProperty("id", out JsonElement idEl)
                ? idEl.GetString()
                : null;
            if (string.IsNullOrWhiteSpace(newId2))
            {
                throw new InvalidOperationException("Graph MIME create returned no message id.");
            }

            newId = newId2;
        }

        // Serializes to {"destinationId":"<folder id>"}.
        string moveBody = JsonSerializer.Serialize(new { destinationId = destinationFolderId });
        string movedId;
        using (var moveReq = new HttpRequestMessage(
                   HttpMethod.Post,
                   $"{GraphBaseUrl}/v1.0/me/messages/{Uri.EscapeDataString(newId)}/move")
               { Content = new StringContent(moveBody, Encoding.UTF8, "application/json") })
        {
            moveReq.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
            using HttpResponseMessage moveRes = await SendWithRefreshAsync(moveReq, ct);
            string moveResponseBody = await moveRes.Content.ReadAsStringAsync(ct);
            if (!moveRes.IsSuccessStatusCode)
            {
                throw new InvalidOperationException(
                    $"Graph message move failed: {(int)moveRes.StatusCode} {moveResponseBody}");
            }

            // The move response carries the message id in its destination folder; use it for
            // the follow-on read-state PATCH.
            movedId = newId;
            // If the move response cannot be parsed, the id from the create step is kept, so the
            // read-state update still has an id to target.
            try
            {
                using JsonDocument movedDoc = JsonDocument.Parse(moveResponseBody);
                if (movedDoc.RootElement.TryGetProperty("id", out JsonElement mvIdEl) &&
                    mvIdEl.ValueKind == JsonValueKind.String)
                {
                    movedId = mvIdEl.GetString() ?? newId;
                }
            }
            catch
            {
                /* response wasn't JSON; use original newId */
            }
        }

        // When isRead is null, the read state Graph gave the message on upload is left unchanged.
        if (isRead.HasValue)
        {
            // Produces {"isRead":true} or {"isRead":false}.
            string patchBody = "{\"isRead\":" + (isRead.Value ? "true" : "false") + "}";
            using var patchReq = new HttpRequestMessage(
                HttpMethod.Patch,
                $"{GraphBaseUrl}/v1.0/me/messages/{Uri.EscapeDataString(movedId)}")
            { Content = new StringContent(patchBody, Encoding.UTF8, "application/json") };
            patchReq.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
            using HttpResponseMessage patchRes = await SendWithRefreshAsync(patchReq, ct);
        }
    }

    /// <summary>
    /// Saves the Aspose.Email MailMessage as EML via MailMessage.Save(stream, SaveOptions.DefaultEml)
    /// and uploads it to the destination folder.
    /// </summary>
    public async Task UploadMailMessageAsync(Aspose.Email.MailMessage mail, string destinationFolderId, CancellationToken ct)
    {
        // The whole EML is built in memory, then uploaded without a read-state change because null
        // is passed for isRead.
        using var ms = new MemoryStream();
        mail.Save(ms, Aspose.Email.SaveOptions.DefaultEml);
        await UploadMimeMessageAsync(ms.ToArray(), destinationFolderId, null, ct);
    }

    /// <summary>
    /// Lists internetMessageId for every message currently in the destination folder, falling
    /// back to a content fingerprint when a message has no usable Message-ID. Pages 100 mails
    /// at a time and follows @odata.nextLink until exhausted.
    /// </summary>
    public async Task<HashSet<string>> CollectInternetMessageIdsAsync(string folderId, CancellationToken ct)
    {
        // Ordinal comparison, so keys match only when they are identical. Normalized Message-IDs
        // and fingerprints share this one set.
        var ids = new HashSet<string>(StringComparer.Ordinal);

        // Pull the metadata used for fingerprinting alongside internetMessageId.
        string url = $"{GraphBaseUrl}/v1.0/me/mailFolders/{Uri.EscapeDataString(folderId)}/messages" +
                     "?$select=internetMessageId,subject,from,receivedDateTime,size,hasAttachments&$top=100";
        // Each loop fetches one page of 100 messages. A failed page ends the collection and keeps
        // the keys gathered so far.
        while (!string.IsNullOrEmpty(url))
        {
            using JsonDocument doc = await GetJsonAsync(url, ct);
            if (doc == null) break;
            JsonElement root = doc.RootElement;
            if (root.TryGetProperty("value", out JsonElement value) && value.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement msg in value.EnumerateArray())
                {
                    if (msg.TryGetProperty("internetMessageId", out JsonElement idEl) &&
                        idEl.ValueKind == JsonValueKind.String)
                    {
                        // A null result means the Message-ID was unusable, so the message goes on
                        // to the fingerprint path instead of being skipped.
                        string id = CloudUploadSkip.NormalizeMessageId(idEl.GetString());
                        if (id != null)
                        {
                            ids.Add(id);
                            continue;
                        }
                    }

                    // No (or garbled) Message-ID — synthesize a fingerprint instead so this row
                    // still adds to the dedup set.
                    string senderAddr = null;
                    if (msg.TryGetProperty("from", out JsonElement fromEl) &&
                        fromEl.TryGetProperty("emailAddress", out JsonElement emailEl) &&
                        emailEl.TryGetProperty("address", out JsonElement addrEl) &&
                        addrEl.ValueKind == JsonValueKind.String)
                    {
                        senderAddr = addrEl.GetString();
                    }

                    string subject = msg.TryGetProperty("subject", out JsonElement subjEl) &&
                                     subjEl.ValueKind == JsonValueKind.String
                        ? subjEl.GetString()
                        : null;

                    // A missing date falls back to the DateTime default. Messages that lack the
                    // same fields can therefore share a fingerprint. Sender, date and subject are
                    // the fields the source side's SkipKey also uses.
                    DateTime received = default;
                    // Parsed as DateTime, not DateTimeOffset, and the result goes into the
                    // fingerprint.
                    if (msg.TryGetProperty("receivedDateTime", out JsonElement recvEl) &&
                        recvEl.ValueKind == JsonValueKind.String &&
                        DateTime.TryParse(recvEl.GetString(), out DateTime parsedRecv))
                    {
                        received = parsedRecv;
                    }

                    // A message whose fingerprint also comes back null adds nothing to the set.
                    string fp = CloudUploadSkip.Fingerprint(senderAddr, received, subject);
                    if (fp != null)
                    {
                        ids.Add(fp);
                    }
                }
            }

            url = root.TryGetProperty("@odata.nextLink", out JsonElement nextLink) &&
                  nextLink.ValueKind == JsonValueKind.String
                ? nextLink.GetString()
                : null;
        }

        return ids;
    }

    /// <summary>
    /// Forces a refresh whatever the current token's age. Returns false when there is no refresh
    /// token or the token endpoint call fails.
    /// </summary>
    public Task<bool> EnsureFreshTokenAsync(CancellationToken ct) => TryRefreshTokenAsync(ct);

    /// <summary>
    /// Returns null on any non-success status left after the retries. A returned document belongs
    /// to the caller, who disposes it.
    /// </summary>
    private async Task<JsonDocument> GetJsonAsync(string url, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);

        using HttpResponseMessage res = await SendWithRefreshAsync(req, ct);
        if (!res.IsSuccessStatusCode)
        {
            return null;
        }

        await using Stream stream = await res.Content.ReadAsStreamAsync(ct);
        return await JsonDocument.ParseAsync(stream, cancellationToken: ct);
    }

    /// <summary>
    /// Makes up to four attempts, numbered 0 to 3. A 401 triggers a refresh and a retry only while
    /// the attempt number is below 3 and a refresh token exists. A 429, 503 or 504 on attempts 0 to
    /// 2 waits and retries. Any other result, and whatever attempt 3 receives, is returned to the
    /// caller, who disposes it.
    /// </summary>
    private async Task<HttpResponseMessage> SendWithRefreshAsync(HttpRequestMessage req, CancellationToken ct)
    {
        // Buffer the request body so it can be replayed on a 401-driven retry / a 429-driven
        // backoff. HttpContent streams are single-use.
        byte[] bodyBytes = null;
        MediaTypeHeaderValue contentType = null;
        if (req.Content != null)
        {
            // The original content is read once here, and each attempt gets its own copy from
            // these bytes.
            bodyBytes = await req.Content.ReadAsByteArrayAsync(ct);
            contentType = req.Content.Headers.ContentType;
        }

        for (int attempt = 0; attempt < 4; attempt++)
        {
            using var sendReq = BuildAttempt();
            // ResponseHeadersRead returns as soon as the headers arrive, so callers read the body
            // from the stream themselves.
            HttpResponseMessage res = await _http.SendAsync(sendReq, HttpCompletionOption.ResponseHeadersRead, ct);

            // 401 path: refresh the token and retry.
            if (res.StatusCode == HttpStatusCode.Unauthorized && !string.IsNullOrWhiteSpace(_refreshToken) && attempt < 3)
            {
                res.Dispose();
                if (!await TryRefreshTokenAsync(ct))
                {
                    // When the refresh fails, a 401 response with no body is created here. Callers
                    // see it as an ordinary non-success.
                    return new HttpResponseMessage(HttpStatusCode.Unauthorized);
                }

                continue;
            }

            // 429 / 503 / 504 path: back off (honouring Retry-After when present) and retry.
            if (res.StatusCode is HttpStatusCode.TooManyRequests
                or HttpStatusCode.ServiceUnavailable
                or HttpStatusCode.GatewayTimeout)
            {
                if (attempt < 3)
                {
                    // Doubles with each attempt: 1000 ms after attempt 0, 2000 ms after attempt 1,
                    // 4000 ms after attempt 2.
                    int backoffMs = 1000 * (1 << attempt);
                    if (res.Headers.RetryAfter?.Delta is TimeSpan serverDelta)
                    {
                        // A Retry-After of 90 seconds becomes 60000 ms, and one of 0.2 seconds
                        // becomes 500 ms.
                        backoffMs = (int)Math.Clamp(serverDelta.TotalMilliseconds, 500, 60_000);
                    }

                    res.Dispose();
                    // Rounds up for the log message only. For example, 2500 ms shows as 3 sec, and
                    // 500 ms shows as 1 sec.
                    int waitSecs = Math.Max(1, (int)Math.Ceiling(backoffMs / 1000.0));
                    Progress?.Log(
                        "Warning",
                        $"Microsoft throttled the connection. Retry {attempt + 1}/4. Waiting {waitSecs} sec…");
                    await Task.Delay(backoffMs, ct);
                    continue;
                }
            }

            // Success and every other status are returned unchanged, including a 401 when no
            // refresh token exists.
            return res;
        }

        return new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);

        // Builds a fresh, single-use HttpRequestMessage from the buffered metadata so the retry
        // path can safely re-send after a 401 refresh or a 429 backoff.
        HttpRequestMessage BuildAttempt()
        {
            // Uses the same method and URI each time. The original request object is never sent.
            var cloned = new HttpRequestMessage(req.Method, req.RequestUri);
            // _accessToken is read at build time, so the attempt after a refresh carries the new
            // token.
            cloned.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);

            // Preserve everything BUT the Authorization header, which was set separately above
            // with the current token.
            foreach (var kvp in req.Headers)
            {
                // The caller's Authorization header is skipped because it may hold the token from
                // before the refresh.
                if (!kvp.Key.Equals("Authorization", StringComparison.OrdinalIgnoreCase))
                {
                    cloned.Headers.TryAddWithoutValidation(kvp.Key, kvp.Value);
                }
            }

            if (bodyBytes != null)
            {
                // A new content object is created per attempt. Of the original content headers,
                // only Content-Type is copied.
                cloned.Content = new ByteArrayContent(bodyBytes);
                if (contentType != null)
                {
                    cloned.Content.Headers.ContentType = contentType;
                }
            }

            return cloned;
        }
    }

    /// <summary>
    /// Exchanges the refresh token for a new access token at the login endpoint. It returns false,
    /// and leaves the current token in place, when there is no refresh token, the call fails, or
    /// the response has no string access_token.
    /// </summary>
    private async Task<bool> TryRefreshTokenAsync(CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(_refreshToken))
        {
            return false;
        }

        // The same refresh token is sent on every refresh, because _refreshToken never changes.
        var body = new FormUrlEncodedContent(
            new Dictionary<string, string>
            {
                ["client_id"] = _clientId,
                ["grant_type"] = "refresh_token",
                ["refresh_token"] = _refreshToken,
                ["scope"] =
                    "offline_access https://graph.microsoft.com/User.Read https://graph.microsoft.com/Mail.ReadWrite https://graph.microsoft.com/MailboxSettings.Read"
            });

        using HttpResponseMessage res = await _http.PostAsync(
            $"{LoginBaseUrl}/{_tenant}/oauth2/v2.0/token",
            body,
            ct);
        if (!res.IsSuccessStatusCode)
        {
            return false;
        }

        await using Stream stream = await res.Content.ReadAsStreamAsync(ct);
        using JsonDocument doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct);
        if (!doc.RootElement.TryGetProperty("access_token", out JsonElement tok) ||
            tok.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        // Updates both the field read by BuildAttempt and the client's default header, so requests
        // built after this point, and those sent without their own header, use the new token.
        _accessToken = tok.GetString();
        _http.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Bearer", _accessToken);
        return true;
    }
}
