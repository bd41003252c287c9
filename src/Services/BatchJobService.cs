/*
 * Runs encode or decode requests over a list of files, at most two at a time, and reports each
 * file's phases through the progress callback. EncodeAsync and DecodeAsync only turn the gateway's
 * reply into an Outcome. RunAsync handles concurrency, cancellation and the credits rule. A linked
 * token source lets any worker halt the whole batch without cancelling the caller's token.
 * Counters shared between the two workers are changed through Interlocked.
 */
namespace SteganographyOnlineCodec.Client.Services;

using System.Collections.Concurrent;
using BeldaTo;

// Обработка пачки файлов: не более 2 одновременных запросов и отчёт о ходе работы по каждому файлу.
// Исчерпание кредитов (ошибка 100 или usagesCount == 0) останавливает всю пачку: новые файлы не стартуют,
// а файлы, не успевшие начаться, получают статус «отменено».
public sealed class BatchJobService
{
    private readonly ICodecGateway _codec;

    public BatchJobService(ICodecGateway codec)
    {
        _codec = codec;
    }

    public Task<bool> EncodeAsync(
        IReadOnlyList<FileJob> jobs,
        string message,
        string password,
        IProgress<WorkUpdate> progress,
        CancellationToken cancellationToken)
        => RunAsync(jobs, progress, cancellationToken, async (job, token) =>
        {
            var encoded = await _codec.EncodeAsync(job.InputPath, message, password, job.OutputPath, token).ConfigureAwait(false);
            return new Outcome(job.OutputPath, null, encoded.License, encoded.Limits);
        });

    public Task<bool> DecodeAsync(
        IReadOnlyList<FileJob> jobs,
        string password,
        IProgress<WorkUpdate> progress,
        CancellationToken cancellationToken)
        => RunAsync(jobs, progress, cancellationToken, async (job, token) =>
        {
            var decoded = await _codec.DecodeAsync(job.InputPath, password, token).ConfigureAwait(false);
            // Decode writes no output file, so only the recovered message is passed on.
            return new Outcome(null, decoded.Message, decoded.License, decoded.Limits);
        });

    // true — кредитов не хватило и пачка остановлена с задачами, не дошедшими до конца.
    private async Task<bool> RunAsync(
        IReadOnlyList<FileJob> jobs,
        IProgress<WorkUpdate> progress,
        CancellationToken cancellationToken,
        Func<FileJob, CancellationToken, Task<Outcome>> work)
    {
        // An empty list reports nothing and never counts as a credits stop.
        if (jobs.Count == 0)
        {
            return false;
        }

        // Cancelling this linked source stops new jobs from starting and cancels the token handed
        // to running work. Caller cancellation still flows in through the link.
        using var halt = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Holds the ids of jobs whose body was entered, so the final loop can find the rest. It is
        // concurrent because both workers add to it.
        var started = new ConcurrentDictionary<Guid, byte>();
        // Set to 1 and never cleared. It is an int so it can go through Interlocked.
        var creditsExhausted = 0;
        var completed = 0;

        void StopEverything()
        {
            if (!halt.IsCancellationRequested)
            {
                halt.Cancel();
            }
        }

        try
        {
            await Parallel.ForEachAsync(jobs, new ParallelOptions
            {
                MaxDegreeOfParallelism = 2,
                CancellationToken = halt.Token,
            }, async (job, token) =>
            {
                started.TryAdd(job.Id, 0);
                progress.Report(new WorkUpdate(job.Id, WorkPhase.Reading));

                try
                {
                    token.ThrowIfCancellationRequested();
                    progress.Report(new WorkUpdate(job.Id, WorkPhase.Uploading));
                    var outcome = await work(job, token).ConfigureAwait(false);
                    Interlocked.Increment(ref completed);
                    // The job that used the last credit still counts as completed and is reported
                    // Done; only later jobs are stopped.
                    if (outcome.License is { UsagesCount: 0 })
                    {
                        Interlocked.Exchange(ref creditsExhausted, 1);
                        StopEverything();
                    }

                    progress.Report(new WorkUpdate(job.Id, WorkPhase.Saving, outcome.OutputPath, outcome.Message, outcome.License, outcome.Limits));
                    progress.Report(new WorkUpdate(job.Id, WorkPhase.Done, outcome.OutputPath, outcome.Message, outcome.License, outcome.Limits));
                }
                catch (OperationCanceledException)
                {
                    // Covers caller cancellation and also a halt raised by the other worker just
                    // before or while this request was running.
                    progress.Report(new WorkUpdate(job.Id, WorkPhase.Cancelled));
                }
                catch (SteganographyApiException exception)
                {
                    // Error 100 halts the batch too, but this file is still reported as Failed
                    // with the exception.
                    if (exception.Error == 100)
                    {
                        Interlocked.Exchange(ref creditsExhausted, 1);
                        StopEverything();
                    }

                    progress.Report(new WorkUpdate(job.Id, WorkPhase.Failed, Error: exception));
                }
            }).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // пользовательская отмена / остановка — обработается ниже для невыполнивших файлов.
        }

        // Файлы, не успевшие стартовать (отменены до начала) — явный статус отмены, а не молчаливое «ожидание».
        foreach (var job in jobs)
        {
            if (!started.ContainsKey(job.Id))
            {
                progress.Report(new WorkUpdate(job.Id, WorkPhase.Cancelled));
            }
        }

        // Example: with five jobs, credits run out on the third and completed ends at 3, so the
        // result is true. If the fifth job uses the last credit, completed is 5 and the result is
        // false.
        return creditsExhausted == 1 && completed < jobs.Count;
    }

    private sealed record Outcome(
        string? OutputPath,
        string? Message,
        LicenseInfo? License,
        LimitsInfo? Limits);
}
