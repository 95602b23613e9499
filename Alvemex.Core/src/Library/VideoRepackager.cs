using System.Buffers.Binary;
using System.Diagnostics;

namespace Alvemex.Core.Library;

/// <summary>
/// Recognises a fragmented MP4 and rewrites it as a plain one, without re-encoding.
/// </summary>
/// <remarks>
/// A fragmented file (what a download or a screen recorder often leaves) keeps its samples in
/// many small movie fragments rather than one index, so seeking and looping it costs the decoder
/// a walk through the fragments. ffmpeg's stream copy writes the same frames behind one index at
/// the front of the file (<c>+faststart</c>), in seconds and with no loss.
/// </remarks>
public static class VideoRepackager
{
    /// <summary>
    /// Whether the file's box structure declares movie fragments: an <c>mvex</c> box inside
    /// <c>moov</c>, or a <c>moof</c> box at the top level. Only box headers are read. Anything
    /// that is not a readable MP4 is not fragmented.
    /// </summary>
    public static bool IsFragmented(string path)
    {
        try
        {
            using var file = File.OpenRead(path);
            foreach (var (type, start, length) in Boxes(file, 0, file.Length))
            {
                if (type == "moof") return true;
                if (type != "moov") continue;
                // Fragments are declared in moov; a moov without mvex means no fragment may follow.
                foreach (var (child, _, _) in Boxes(file, start, start + length))
                {
                    if (child == "mvex") return true;
                }
                return false;
            }
            return false;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Rewrites <paramref name="source"/> into <paramref name="destination"/> with ffmpeg's
    /// stream copy and the index moved to the front. False when ffmpeg is not there or the copy
    /// failed, in which case nothing is left at <paramref name="destination"/>.
    /// </summary>
    public static bool Repackage(string source, string destination)
    {
        var ffmpeg = FfmpegBinary.Locate();
        if (ffmpeg is null) return false;
        try
        {
            var start = new ProcessStartInfo(ffmpeg)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            foreach (var a in new[] { "-y", "-loglevel", "error", "-i", source, "-c", "copy", "-movflags", "+faststart", destination })
                start.ArgumentList.Add(a);
            using var process = Process.Start(start);
            if (process is null) return false;
            // Both pipes are drained, or a chatty ffmpeg could block on a full one and never exit.
            var errors = process.StandardError.ReadToEndAsync();
            process.StandardOutput.ReadToEnd();
            errors.Wait();
            process.WaitForExit();
            if (process.ExitCode == 0 && File.Exists(destination) && new FileInfo(destination).Length > 0)
                return true;
        }
        catch
        {
            // Falls through to the clean-up: the caller copies the original instead.
        }
        try { if (File.Exists(destination)) File.Delete(destination); } catch { }
        return false;
    }

    /// <summary>
    /// The boxes between <paramref name="from"/> and <paramref name="to"/>: four-character type,
    /// where the payload starts and how long it is. Stops at the first header that does not fit.
    /// </summary>
    private static IEnumerable<(string Type, long Start, long Length)> Boxes(Stream file, long from, long to)
    {
        var header = new byte[16];
        var at = from;
        while (at + 8 <= to)
        {
            file.Position = at;
            if (file.ReadAtLeast(header.AsSpan(0, 8), 8, throwOnEndOfStream: false) < 8) yield break;
            long size = BinaryPrimitives.ReadUInt32BigEndian(header);
            var type = System.Text.Encoding.ASCII.GetString(header, 4, 4);
            var headerLength = 8;
            if (size == 1)
            {
                // A 64-bit size follows the type.
                if (file.ReadAtLeast(header.AsSpan(8, 8), 8, throwOnEndOfStream: false) < 8) yield break;
                size = (long)BinaryPrimitives.ReadUInt64BigEndian(header.AsSpan(8));
                headerLength = 16;
            }
            else if (size == 0)
            {
                // Size 0: the box runs to the end of its container.
                size = to - at;
            }
            if (size < headerLength || at + size > to) yield break;
            yield return (type, at + headerLength, size - headerLength);
            at += size;
        }
    }
}
