/*
 * Runs a delegate on a single-threaded-apartment thread and returns its result as a task. If the
 * caller is already on an STA thread, the work runs inline; otherwise it runs on a new background
 * thread.
 */
namespace AlleLix.Engine.Converters.Core;

/// <summary>
/// Executes synchronous work on a dedicated STA thread.
/// Lotus Domino interop requires a Single-Threaded Apartment.
/// </summary>
public static class StaRunner
{
    public static Task<T> Run<T>(Func<T> work, CancellationToken cancellationToken = default)
    {
        if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return Task.FromResult(work());
        }

        // Continuations are run asynchronously, so code that awaits the task does not resume on
        // the STA worker thread.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try
            {
                // Cancellation is checked only before the work starts; once work() is running, the
                // token has no effect on it.
                cancellationToken.ThrowIfCancellationRequested();
                tcs.TrySetResult(work());
            }
            catch (OperationCanceledException ex)
            {
                // The token carried by the exception is reported when it is the cancelled one;
                // otherwise the caller's token is.
                tcs.TrySetCanceled(ex.CancellationToken.IsCancellationRequested
                    ? ex.CancellationToken
                    : cancellationToken);
            }
            catch (Exception ex)
            {
                tcs.TrySetException(ex);
            }
        })
        {
            IsBackground = true,
            Name = "AlleLix-NSF-STA",
        };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return tcs.Task;
    }

    public static bool IsDominoConverter(string? converterId)
    {
        if (string.IsNullOrWhiteSpace(converterId))
            return false;
        // The id is trimmed and uppercased first, so " nsf_to_pst " matches the "NSF_" prefix and
        // "eml_to_nsf" matches the "_TO_NSF" suffix.
        string id = converterId.Trim().ToUpperInvariant();
        return id.StartsWith("NSF_", StringComparison.Ordinal)
               || id.EndsWith("_TO_NSF", StringComparison.Ordinal)
               || id.Equals("VCF_TO_NSF", StringComparison.Ordinal)
               || id.Equals("NSF_TO_VCF", StringComparison.Ordinal);
    }
}
