namespace Alvemex.Core.Library;

/// <summary>The answer <see cref="ResolutionChoice.Resolve"/> gives: which resolution to
/// apply, and whether the user must be asked to confirm it.</summary>
/// <param name="MustAsk">
/// True when the answer came from guessing — the resolution the user asked for is not there
/// and nothing is saved about what to do. The choice is already known; the dialog confirms
/// it, because applying an unchosen guess without asking contradicts the feature's whole
/// premise (that nothing lands the user somewhere they didn't ask).
/// </param>
public sealed record ResolutionDecision(
    ResolutionOption? Chosen, bool MustAsk, string Reason = "");

/// <summary>
/// How the resolution dialog picks what to show. PURE: the choice list and the defaults are
/// arguments, so rebuilding the dialog for another transform re-resolves with the SAME
/// defaults — otherwise a second appearance would start from a different fallback and could
/// show a different resolution.
/// </summary>
public static class ResolutionChoice
{
    public static ResolutionDecision Resolve(
        IReadOnlyList<ResolutionOption> options,
        int preferredHeight,
        bool askWhenUnavailable,
        int screenHeight)
    {
        // No options gives no choice and no dialog, and leaves the caller with nothing to apply.
        if (options.Count == 0) return new ResolutionDecision(null, false);

        // A single option is not a choice offered to the user — it is the answer, and it is
        // what is saved when the user does not open the dialog. Remembering a default for a
        // video with one stream would hang every single-quality video on a setting that can
        // no longer do anything, instead of applying and recording the only option that exists.
        if (options.Count == 1)
        {
            var only = options[0];
            var note = preferredHeight > 0 && only.Height != preferredHeight
                ? $"this video has no {preferredHeight}p, so {only.Height}p was taken"
                : "";
            return new ResolutionDecision(only, false, note);
        }

        var playable = options.Where(o => o.Playable).ToList();
        // Passing all options, not only the playable ones, leaves it to Preselect to apply the
        // playable filter.
        var bestPlayable = VideoFormats.Preselect(options, screenHeight);
        // With no saved preference there is nothing to honour, so the preselected option is only a
        // suggestion and the user is asked.
        if (preferredHeight <= 0) return new ResolutionDecision(bestPlayable, true);

        // Exact height: the remembered answer, used silently. But "its frame rate differs" is
        // NOT a reason: it is the downloader's tiebreak, and a reason is
        // a warning — warning because of what the downloader did is an old bug in a new
        // place. Only the codec stays one.
        var exact = options.FirstOrDefault(o => o.Height == preferredHeight);
        if (exact is not null && exact.Playable)
            return new ResolutionDecision(exact, false);

        // Exact height that Windows cannot decode: the only stream with that number of rows
        // is an AV1 one on a machine with no AV1 decoder. "No 2160p" would be wrong and lets
        // the user settle for 1080p when 1440p plays — and the fallback is marked as a guess,
        // because this case reached it through an unflagged branch that let the dialog close
        // on the first open, before the choice's own warning had been read.
        if (exact is not null && !exact.Playable)
            return new ResolutionDecision(
                bestPlayable, true,
                $"this video's {preferredHeight}p is {exact.Format.CodecLabel}, " +
                $"which Windows on this PC cannot decode");

        if (askWhenUnavailable)
            return new ResolutionDecision(bestPlayable, true, $"this video has no {preferredHeight}p");

        // First option at or below the preferred height; if the video's entire playable
        // range is above it, take the smallest playable one rather than showing nothing.
        var fallback = playable.FirstOrDefault(o => o.Height <= preferredHeight)
            ?? (playable.Count > 0 ? playable[^1] : null);
        // MustAsk is false because the user chose not to be asked when their height is missing. A
        // null fallback means none of the options can play.
        return new ResolutionDecision(fallback, false);
    }
}
