/*
 * Enumerates the states a bulk operation can report, from queued through cancelled.
 */
namespace AlvaRel.Core.Bulk;

public enum BulkStatus
{
    Queued,
    Running,
    Succeeded,
    Failed,
    Skipped,
    Cancelled,
}
