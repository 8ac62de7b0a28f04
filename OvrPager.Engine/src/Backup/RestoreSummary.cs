namespace OvrPager.Engine.Backup;

/// <summary>
/// Summary of a successful backup restore.
/// </summary>
/// <param name="DisplayName">The restored display name.</param>
/// <param name="ContactCount">The number of contacts written.</param>
public sealed record RestoreSummary(string DisplayName, int ContactCount);
