namespace Alvemex.Core.Library;

/// <summary>
/// Deterministic, process-stable PRNG (SplitMix64) for playlist shuffle orders.
/// Hand-rolled — NO BCL collection hashing — so the SAME persisted seed and the SAME ordered id list always produce
/// the same deck order across process restarts
/// and .NET runtime upgrades. <c>ulong</c> arithmetic wraps modulo 2^64 in C#.
/// <para>Not cryptographic — it never needs to be, and determinism is exactly what makes the order resumable.</para>
/// </summary>
public struct SplitMix64(ulong seed)
{
    /// <summary>
    /// A mutable struct: copying it copies the state, so two copies produce the same sequence.
    /// </summary>
    ulong _state = seed;

    /// <summary>Next 64-bit value (the standard SplitMix64 finaliser).</summary>
    public ulong Next()
    {
        _state += 0x9E3779B97F4A7C15UL;
        ulong z = _state;
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
        return z ^ (z >> 31);
    }

    /// <summary>FNV-1a 64 over the UTF-8 bytes of <paramref name="text"/> — the process-stable seed source (never string.GetHashCode, which is randomised per process).</summary>
    public static ulong Fnv1a64(string text)
    {
        const ulong offset = 0xCBF29CE484222325UL;
        const ulong prime = 0x100000001B3UL;
        ulong hash = offset;
        foreach (var b in System.Text.Encoding.UTF8.GetBytes(text))
        {
            // unchecked keeps the multiply wrapping even in a checked build; each step depends on
            // the order of the bytes.
            hash = unchecked((hash ^ b) * prime);
        }
        return hash;
    }
}
