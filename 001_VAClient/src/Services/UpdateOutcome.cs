/*
 * Defines named results an update attempt can report to its callers.
 */
namespace VAClient.Services;

public enum UpdateOutcome
{
    NotSupported,
    NotInstalled,
    UpToDate,
    Staged,
    Failed,
}
