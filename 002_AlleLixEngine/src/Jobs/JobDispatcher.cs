/*
 * Runs conversion jobs one at a time. Enqueue either starts a job at once or queues it behind the
 * running one. RunJobAsync creates the converter, sends state, log and throttled progress events
 * to the sink, and in its finally block starts the next queued job. The active
 * CancellationTokenSource, job id and task, and the queue, are shared under _gate. Domino
 * converters started on an STA thread run synchronously on that thread. WaitForIdleAsync follows
 * the chain of active tasks, and on timeout it cancels the running job and drops the queue.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AlleLix.Engine.Contracts;
using AlleLix.Engine.Converters;
using AlleLix.Engine.Converters.Core;

namespace AlleLix.Engine.Jobs;

public sealed class JobDispatcher
{
    private readonly ConverterFactory _factory;
    private readonly IEngineEventSink _sink;
    /// <summary>
    /// _activeCts, _activeJobId and _activeTask describe the running job; like _queue they are read
    /// and written only under _gate, and TryStartNextJob clears all three together.
    /// </summary>
    private CancellationTokenSource? _activeCts;
    private string? _activeJobId;
    private Task? _activeTask;
    private readonly object _gate = new();
    /// <summary>
    /// Jobs waiting behind the running one, started in FIFO order by TryStartNextJob.
    /// </summary>
    private readonly Queue<ConversionJob> _queue = new();

    public JobDispatcher(ConverterFactory factory, IEngineEventSink sink)
    {
        _factory = factory;
        _sink = sink;
    }

    /// <summary>
    /// Counts only waiting jobs, not the running one.
    /// </summary>
    public int QueuedCount
    {
        get
        {
            lock (_gate)
                return _queue.Count;
        }
    }

    public bool HasActiveJob
    {
        get
        {
            lock (_gate)
            {
                return _activeTask is { IsCompleted: false };
            }
        }
    }

    /// <summary>
    /// When nothing is running the job starts at once; otherwise it is queued and Queued is
    /// reported with the waiting count. A domino job started on an STA caller runs inside this
    /// call, so Enqueue then returns only after that job has finished.
    /// </summary>
    public void Enqueue(ConversionJob job)
    {
        Task<Task>? dominoWork = null;

        lock (_gate)
        {
            if (_activeTask is { IsCompleted: false })
            {
                _queue.Enqueue(job);
                _sink.Emit(EngineEvents.JobState(job.JobId, "Queued"));
                _sink.Emit(EngineEvents.Log("Info", $"Job queued ({_queue.Count} waiting): {job.Input}", job.JobId));
                return;
            }

            // The domino work comes back unstarted so it runs after the lock is released; running
            // it under _gate would keep Cancel, QueuedCount and other callers waiting for the
            // whole job.
            BeginJobLocked(job, out dominoWork);
        }

        if (dominoWork is not null)
            RunDominoJobOnCallerSta(dominoWork);
    }

    /// <summary>
    /// Jobs pass through Enqueue in order, so the first starts if idle and the rest queue behind
    /// it; a domino job run on an STA caller blocks the loop until it ends, before later jobs are
    /// queued.
    /// </summary>
    public void EnqueueBatch(IEnumerable<ConversionJob> jobs)
    {
        foreach (var job in jobs)
            Enqueue(job);
    }

    /// <summary>
    /// Only the running job can be cancelled by id: a queued job, an unknown id or an idle
    /// dispatcher gives false and leaves the queue as it is.
    /// </summary>
    public bool Cancel(string jobId)
    {
        lock (_gate)
        {
            if (_activeJobId != jobId || _activeCts is null)
                return false;
            _sink.Emit(EngineEvents.JobState(jobId, "Cancelling"));
            _activeCts.Cancel();
            return true;
        }
    }

    public void CancelActive()
    {
        lock (_gate)
        {
            _queue.Clear(); // Cancelling also drops the waiting jobs.
            // With nothing running the queue is still cleared, but no event is sent.
            if (_activeJobId is null || _activeCts is null)
                return;
            _sink.Emit(EngineEvents.JobState(_activeJobId, "Cancelling"));
            _activeCts.Cancel();
        }
    }

    public async Task WaitForIdleAsync(TimeSpan timeout)
    {
        // Each finished job starts the next queued one before its task ends, so the wait goes on
        // with the next active task until none is left; the timeout covers the whole wait.
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            Task? task;
            lock (_gate)
                task = _activeTask;
            // A finished task counts as idle, as HasActiveJob counts it.
            if (task is null or { IsCompleted: true })
                return;

            // Once the deadline has passed, left is negative and the delay is zero, so the delay
            // task completes at once.
            var left = deadline - DateTime.UtcNow;
            var completed = await Task.WhenAny(task, Task.Delay(left > TimeSpan.Zero ? left : TimeSpan.Zero)).ConfigureAwait(false);
            if (completed != task)
            {
                // On timeout the queue is dropped and the running job cancelled, then its task is
                // awaited with no further limit; unless a new job was enqueued meanwhile, the next
                // pass finds nothing active.
                CancelActive();
                try
                {
                    await task.ConfigureAwait(false);
                }
                catch
                {
                    // ignore
                }
            }
            else
            {
                // Finished in time: failures are ignored and the loop reads _activeTask again,
                // which may already hold the next queued job.
                try
                {
                    await task.ConfigureAwait(false);
                }
                catch
                {
                    // ignore
                }
            }
        }
    }

    /// <summary>
    /// Caller must hold _gate. A fresh CancellationTokenSource and the job id are stored before any
    /// work starts, so Cancel can reach the job from its first moment.
    /// </summary>
    private void BeginJobLocked(ConversionJob job, out Task<Task>? dominoWork)
    {
        dominoWork = null;

        _activeCts?.Dispose();
        _activeCts = new CancellationTokenSource();
        _activeJobId = job.JobId;
        // The job's token comes from this local, so a later change of the field does not change
        // the token a running job sees.
        var cts = _activeCts;

        // Domino converters need an STA thread. When the caller already has one, the job is handed
        // back, not yet started, to run synchronously; otherwise it goes to the thread pool and
        // loses STA. Either way _activeTask is set here, under the lock, so the dispatcher never
        // looks idle while the job starts.
        if (StaRunner.IsDominoConverter(job.Converter) &&
            Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
        {
            // Unwrap gives a task that completes when the job's async work ends, not when the
            // outer task merely returns the inner one.
            dominoWork = new Task<Task>(() => RunJobAsync(job, cts.Token));
            _activeTask = dominoWork.Unwrap();
            return;
        }

        // If this job finishes quickly, its TryStartNextJob waits on _gate until this assignment
        // is done, so the clearing never comes before the task is stored.
        _activeTask = Task.Run(() => RunJobAsync(job, cts.Token));
    }

    /// <summary>
    /// Domino jobs run synchronously on the caller's STA thread. _activeTask was set when the job
    /// began, so a job that finishes synchronously and starts the next one is not overwritten here.
    /// </summary>
    private void RunDominoJobOnCallerSta(Task<Task> work)
    {
        // RunSynchronously runs the lambda on this thread until RunJobAsync first yields;
        // GetResult then blocks this thread until the inner task ends.
        work.RunSynchronously();
        try
        {
            work.Result.GetAwaiter().GetResult();
        }
        catch
        {
            // Already reported by RunJobAsync.
        }
    }

    /// <summary>
    /// Runs from RunJobAsync's finally on the thread that finished the job; it clears the active
    /// state and starts the oldest queued job, whose domino check then uses this thread's apartment
    /// state.
    /// </summary>
    private void TryStartNextJob()
    {
        Task<Task>? dominoWork = null;

        lock (_gate)
        {
            _activeTask = null;
            _activeJobId = null;
            _activeCts?.Dispose();
            _activeCts = null;

            if (_queue.Count == 0)
                return;

            BeginJobLocked(_queue.Dequeue(), out dominoWork);
        }

        if (dominoWork is not null)
            RunDominoJobOnCallerSta(dominoWork);
    }

    /// <summary>
    /// States go Queued, Initializing, Scanning, Running, then Completed, Cancelled or Failed;
    /// Queued is sent even for a job that started at once. Every outcome ends in TryStartNextJob,
    /// so a failed job does not stall the queue.
    /// </summary>
    private async Task RunJobAsync(ConversionJob job, CancellationToken cancellationToken)
    {
        _sink.Emit(EngineEvents.JobState(job.JobId, "Queued"));
        _sink.Emit(EngineEvents.JobState(job.JobId, "Initializing"));

        try
        {
            var converter = _factory.Create(job.Converter);
            // An exception from the factory, Validate or Estimate is reported like one from the
            // run itself.
            converter.Validate(job);

            _sink.Emit(EngineEvents.JobState(job.JobId, "Scanning"));
            var total = converter.Estimate(job, cancellationToken);
            _sink.Emit(EngineEvents.Progress(job.JobId, 0, total, null, phase: "scanning"));
            _sink.Emit(EngineEvents.Log("Info", $"Estimated {total:N0} item(s)", job.JobId));

            _sink.Emit(EngineEvents.JobState(job.JobId, "Running"));
            var throttler = new ProgressThrottler(args =>
                _sink.Emit(EngineEvents.Progress(
                    job.JobId,
                    args.Processed,
                    args.Total,
                    args.CurrentFile,
                    args.FolderIndex,
                    args.FolderTotal,
                    args.FolderName,
                    args.ItemsPerMinute,
                    args.EtaSeconds,
                    args.Phase ?? "converting")));

            var reporter = new DispatcherProgress(job.JobId, throttler, _sink);
            var result = await converter.RunAsync(job, reporter, cancellationToken).ConfigureAwait(false);

            // Final report only after the worker finished; falls back to the file count
            // when the estimate is missing.
            var finalTotal = Math.Max(result.Files, total > 0 && total != 100 ? total : result.Files);
            // An estimate of exactly 100 is treated like a missing one: total 100 with 37 files
            // gives 37, total 250 with 240 files gives 250, and total 0 with 0 files gives 0,
            // raised here to 1.
            if (finalTotal <= 0)
                finalTotal = Math.Max(result.Files, 1);
            // force bypasses the throttle, so this final report is always emitted.
            throttler.Report(result.Files, finalTotal, null, force: true, phase: "writing");

            // A converter that returns normally after cancellation is reported as Cancelled with
            // its partial result; one that throws OperationCanceledException gets Cancelled
            // without a result.
            if (cancellationToken.IsCancellationRequested)
            {
                _sink.Emit(EngineEvents.JobState(job.JobId, "Cancelled", result));
                return;
            }

            _sink.Emit(EngineEvents.JobState(job.JobId, "Completed", result));
            _sink.Emit(EngineEvents.Log("Info", $"Completed {result.Files} file(s) → {result.OutputPath}", job.JobId));
        }
        catch (OperationCanceledException)
        {
            _sink.Emit(EngineEvents.JobState(job.JobId, "Cancelled"));
            _sink.Emit(EngineEvents.Log("Warning", "Job cancelled", job.JobId));
        }
        catch (Exception ex)
        {
            // The failure event carries only the message; the full text with stack trace goes to
            // the Error log line.
            _sink.Emit(EngineEvents.JobState(job.JobId, "Failed", error: new JobError
            {
                Code = "CONVERSION_FAILED",
                Message = ex.Message
            }));
            _sink.Emit(EngineEvents.Log("Error", ex.ToString(), job.JobId));
        }
        finally
        {
            TryStartNextJob();
        }
    }

    /// <summary>
    /// Adapter handed to the converter: progress goes through the shared throttler and is never
    /// forced, while Log bypasses it and tags each message with the job id.
    /// </summary>
    private sealed class DispatcherProgress(
        string jobId,
        ProgressThrottler throttler,
        IEngineEventSink sink) : IProgressReporter
    {
        public void ReportProgress(int processed, int total, string? currentFile = null) =>
            throttler.Report(processed, total, currentFile, phase: "converting");

        public void ReportProgress(ProgressReport report) =>
            throttler.Report(
                report.Processed,
                report.Total,
                report.CurrentFile,
                force: false,
                folderIndex: report.FolderIndex,
                folderTotal: report.FolderTotal,
                folderName: report.FolderName,
                phase: report.Phase ?? "converting");

        public void Log(string level, string message) =>
            sink.Emit(EngineEvents.Log(level, message, jobId));
    }
}

/// <summary>
/// Drops progress reports that come too close together and adds speed and ETA to those it passes
/// on; the emit callback runs while _gate is held.
/// </summary>
public sealed class ProgressThrottler
{
    private readonly Action<ProgressEmitArgs> _emit;
    private readonly int _fileInterval;
    private readonly TimeSpan _timeInterval;
    private readonly object _gate = new();
    /// <summary>
    /// These start values make the first Report always emit, because the time since
    /// DateTime.MinValue exceeds any interval.
    /// </summary>
    private int _lastEmittedProcessed = -1;
    private DateTime _lastEmitUtc = DateTime.MinValue;
    /// <summary>
    /// Speed is measured from construction, which in RunJobAsync comes after scanning, so scan time
    /// is not counted.
    /// </summary>
    private DateTime _startUtc = DateTime.UtcNow;
    private DateTime _lastSpeedUtc = DateTime.UtcNow;
    private int _lastSpeedProcessed;

    public ProgressThrottler(Action<ProgressEmitArgs> emit, int fileInterval = 25, int intervalMs = 200)
    {
        _emit = emit;
        _fileInterval = fileInterval;
        _timeInterval = TimeSpan.FromMilliseconds(intervalMs);
    }

    public void Report(
        int processed,
        int total,
        string? currentFile,
        bool force = false,
        int? folderIndex = null,
        int? folderTotal = null,
        string? folderName = null,
        string? phase = null)
    {
        lock (_gate)
        {
            var now = DateTime.UtcNow;
            var fileDelta = processed - _lastEmittedProcessed;
            var timeDelta = now - _lastEmitUtc >= _timeInterval;
            var fileDeltaHit = fileDelta >= _fileInterval;

            // With the defaults 25 and 200 ms, after an emit at 50, a report of 74 within 100 ms
            // is dropped and 75 is emitted; reaching total always emits.
            if (!force && !timeDelta && !fileDeltaHit && processed != total)
                return;

            var speed = ComputeItemsPerMinute(processed, now);
            var eta = ComputeEtaSeconds(processed, total, speed);
            _lastEmittedProcessed = processed;
            _lastEmitUtc = now;

            _emit(new ProgressEmitArgs
            {
                Processed = processed,
                Total = total,
                CurrentFile = currentFile,
                FolderIndex = folderIndex,
                FolderTotal = folderTotal,
                FolderName = folderName,
                ItemsPerMinute = speed,
                EtaSeconds = eta,
                Phase = phase
            });
        }
    }

    /// <summary>
    /// Average over the whole run: 300 items after 2 minutes gives 150 per minute. Null before 0.05
    /// minutes (three seconds) or before any item is done.
    /// </summary>
    private double? ComputeItemsPerMinute(int processed, DateTime now)
    {
        if (processed <= 0)
            return null;
        var elapsedMinutes = (now - _startUtc).TotalMinutes;
        if (elapsedMinutes < 0.05)
            return null;
        return processed / elapsedMinutes;
    }

    /// <summary>
    /// Seconds left at the average speed, rounded up: total 1000, processed 300 at 150 per minute
    /// gives 700 / 150 × 60 = 280. Zero once processed reaches total; null while total, progress or
    /// speed is unknown.
    /// </summary>
    private int? ComputeEtaSeconds(int processed, int total, double? itemsPerMinute)
    {
        if (total <= 0 || processed <= 0 || !itemsPerMinute.HasValue || itemsPerMinute.Value <= 0)
            return null;
        var remaining = total - processed;
        if (remaining <= 0)
            return 0;
        return (int)Math.Ceiling(remaining / itemsPerMinute.Value * 60.0);
    }
}

/// <summary>
/// Values passed from ProgressThrottler to its emit callback; the nullable fields stay null when
/// they are not supplied or cannot yet be computed.
/// </summary>
public sealed class ProgressEmitArgs
{
    public int Processed { get; init; }
    public int Total { get; init; }
    public string? CurrentFile { get; init; }
    public int? FolderIndex { get; init; }
    public int? FolderTotal { get; init; }
    public string? FolderName { get; init; }
    public double? ItemsPerMinute { get; init; }
    public int? EtaSeconds { get; init; }
    public string? Phase { get; init; }
}
