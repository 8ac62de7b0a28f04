/*
 * Decides whether to apply a manifest, checking in order: a parseable version, a version strictly
 * newer than the installed one, a publish date at most one day ahead, and an age within
 * maxAgeDays. For example, a manifest published 61 days ago returns Stale under the default 60.
 */
namespace OvrPager.Core.Update;

public enum UpdateOutcome { Apply, NotNewer, BadVersion, Stale, FuturePubDate }

public static class UpdateGate
{
    public static readonly TimeSpan FutureSkew = TimeSpan.FromDays(1);
    public const int DefaultMaxAgeDays = 60;

    /// <summary>Decide whether a manifest should be applied, given the installed version and the current time.</summary>
    public static UpdateOutcome Evaluate(UpdateManifest manifest, System.Version installed, DateTimeOffset nowUtc, int maxAgeDays = DefaultMaxAgeDays)
    {
        if (!System.Version.TryParse(manifest.Version, out var v)) return UpdateOutcome.BadVersion;
        if (v <= installed) return UpdateOutcome.NotNewer;
        if (manifest.PubDate > nowUtc + FutureSkew) return UpdateOutcome.FuturePubDate;
        if (nowUtc - manifest.PubDate > TimeSpan.FromDays(maxAgeDays)) return UpdateOutcome.Stale;
        return UpdateOutcome.Apply;
    }
}
