namespace Alvemex.Core.Rendering;

/// <summary>
/// Groups the surfaces of one frame by the source they show, so a file shown on several
/// monitors is decoded once and its frame handed to each of them.
/// </summary>
public static class FramePlan
{
    /// <summary>
    /// One job per distinct non-empty source key, in the order the keys first appear, listing
    /// every running surface that shows it. An empty key means the surface has no such source;
    /// a source whose surfaces are all paused gets no job.
    /// </summary>
    /// <param name="keys">Each surface's source key, by surface index.</param>
    /// <param name="running">Whether each surface is running, by surface index.</param>
    public static IReadOnlyList<DecoderWork> Compute(IReadOnlyList<string> keys, IReadOnlyList<bool> running)
    {
        // Ordinal, the same comparison the decoder pool uses for its keys.
        var bySource = new Dictionary<string, List<int>>(StringComparer.Ordinal);
        var order = new List<string>();
        for (int i = 0; i < keys.Count; i++)
        {
            var key = keys[i];
            if (string.IsNullOrEmpty(key) || !running[i]) continue;
            if (!bySource.TryGetValue(key, out var surfaces))
            {
                bySource[key] = surfaces = new List<int>();
                order.Add(key);
            }
            surfaces.Add(i);
        }
        return order.Select(k => new DecoderWork(bySource[k])).ToList();
    }
}
