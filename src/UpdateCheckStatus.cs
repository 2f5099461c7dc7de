/*
 * Six possible results of an update check, from a missing source to failure.
 */
namespace ValraVio
{
    public enum UpdateCheckStatus
    {
        SourceMissing,
        SourceUnavailable,
        NotInstalled,
        NoUpdates,
        UpdateAvailable,
        Failed
    }

}
