using Hangfire.Client;
using Hangfire.Common;
using Hangfire.Server;

namespace GALREVAN.Framework.Hangfire;

/// <summary>
/// A job filter: creating a job with the same method and arguments as one that is still queued or
/// running is cancelled. The job's mark is removed when it ends.
/// </summary>
public class DisableMultipleQueuedItemsFilter : JobFilterAttribute, IClientFilter, IServerFilter
{
    private const string FingerprintParameter = "Fingerprint";
    private static readonly TimeSpan LockTimeout = TimeSpan.FromSeconds(10);

    public void OnCreating(CreatingContext context)
    {
        var fingerprint = GetFingerprint(context.Job);
        using (context.Connection.AcquireDistributedLock(fingerprint, LockTimeout))
        {
            if (context.Connection.GetAllEntriesFromHash(fingerprint) != null)
            {
                context.Canceled = true;
                return;
            }

            context.Connection.SetRangeInHash(fingerprint, new Dictionary<string, string>
            {
                { "CreatedAt", DateTime.UtcNow.ToString("O") }
            });
        }

        // Kept with the job, so that the server removes the very mark the client made.
        context.SetJobParameter(FingerprintParameter, fingerprint);
    }

    public void OnCreated(CreatedContext context)
    {
    }

    public void OnPerforming(PerformingContext context)
    {
    }

    public void OnPerformed(PerformedContext context)
    {
        var fingerprint = context.GetJobParameter<string>(FingerprintParameter);
        using var transaction = context.Connection.CreateWriteTransaction();
        transaction.RemoveHash(fingerprint);
        transaction.Commit();
    }

    private static string GetFingerprint(Job job)
    {
        var arguments = string.Join(",", job.Args.Select(x => SerializationHelper.Serialize(x)));
        return $"fingerprint:{job.Type.FullName}.{job.Method.Name}({arguments})";
    }
}
