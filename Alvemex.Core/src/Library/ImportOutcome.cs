namespace Alvemex.Core.Library;

/// <summary>How one candidate resolved: what a drain reports back per candidate.</summary>
/// <remarks>
/// <para>
/// <see cref="Reason"/> names a rejection for display; it is null for the
/// other two verdicts.
/// </para>
/// <para>
/// <see cref="ExistingId"/> is meaningful only on <see cref="ImportVerdict.Duplicate"/>:
/// it names the already-held entry whose bytes the candidate matched.
/// </para>
/// </remarks>
public readonly record struct ImportOutcome(
    ImportVerdict Verdict,
    string? Reason = null,
    string? ExistingId = null);
