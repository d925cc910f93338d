using AlleLix.Engine.Contracts;

namespace AlleLix.Engine.Converters.Core;

/// <summary>
/// Graph counterpart of <see cref="ImapPresets"/>: which Office 365 account an upload writes to,
/// and where in it.
/// </summary>
public static class GraphUploadPresets
{
    /// <summary>
    /// The destination sign-in wins; without one, the single signed-in account (graphAccessToken)
    /// is the destination, as a file upload has no other mailbox.
    /// </summary>
    private static bool PreferTargetToken(JobOptions options) =>
        !string.IsNullOrWhiteSpace(options.TargetGraphAccessToken);

    public static void EnsureTargetCredentials(JobOptions options)
    {
        if (!PreferTargetToken(options) && string.IsNullOrWhiteSpace(options.GraphAccessToken))
            throw new InvalidOperationException(
                "Office 365 sign-in required: set options.targetGraphAccessToken (or options.graphAccessToken).");
    }

    /// <summary>
    /// The refresh token always comes from the same account as the access token, so a refresh can
    /// never switch mailboxes mid-run.
    /// </summary>
    public static GraphMailClient ConnectTarget(JobOptions options)
    {
        EnsureTargetCredentials(options);
        return PreferTargetToken(options)
            ? new GraphMailClient(options.TargetGraphAccessToken!, options.TargetGraphRefreshToken)
            : new GraphMailClient(options.GraphAccessToken!, options.GraphRefreshToken);
    }

    /// <summary>
    /// Base destination folder of the run; per-message folders are resolved under it by
    /// CloudFolderMigrate, so this is what the start-of-run log shows.
    /// </summary>
    public static string TargetFolderPath(JobOptions options) =>
        CloudFolderMigrate.ResolveCloudDestPath(options, null);

    /// <summary>
    /// Refreshes up front when a refresh token was given, so a long run starts on a fresh token
    /// rather than meeting its first 401 mid-upload, then checks the token against the mailbox: a
    /// rejected token ends the job here instead of failing every message.
    /// </summary>
    public static void WarmToken(GraphMailClient graph, IProgressReporter progress, CancellationToken ct)
    {
        // Throttling retries inside the client are logged to this job from now on.
        graph.Progress = progress;
        if (graph.EnsureFreshTokenAsync(ct).GetAwaiter().GetResult())
            progress.Log("Info", "Office 365 token refreshed");
        var account = graph.GetUserEmailAsync(ct).GetAwaiter().GetResult();
        if (string.IsNullOrWhiteSpace(account))
            throw new InvalidOperationException(
                "Office 365 sign-in failed: the access token was not accepted (expired or revoked). Sign in again.");
        progress.Log("Info", "Office 365 mailbox: " + account);
    }
}
