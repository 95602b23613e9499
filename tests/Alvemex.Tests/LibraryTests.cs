/*
 * Tests the wallpaper library, the yt-dlp format list and resolution choice, and the rules for
 * updating the downloader and the app. Most tests call static rule methods with fixed inputs and
 * check the returned values. The library and video tests need real files, so they shell out
 * through MakeVideo to an ffmpeg found on the PATH. Every test works inside its own temporary
 * folder, which the field initialiser creates and Dispose deletes.
 */
using System.Diagnostics;
using Alvemex.Core;
using Alvemex.Core.Library;
using Alvemex.Core.Rendering;
using Xunit;

namespace Alvemex.Tests;

/// <summary>The library's import, the yt-dlp format choice, and the tool and app update rules.</summary>
public sealed class LibraryTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own uniquely named
    /// temporary folder.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("alvemex-library-").FullName;

    /// <summary>
    /// The recursive delete also removes the library folders, clips, sites and caches that the
    /// tests create inside.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>A half-second clip from Debian's ffmpeg, plain or fragmented.</summary>
    private string MakeVideo(string name, bool fragmented)
    {
        // The clip is written straight into the test folder, so Dispose cleans it up with
        // everything else.
        var path = Path.Combine(_dir, name);
        var start = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true, UseShellExecute = false };
        // The lavfi testsrc source draws a synthetic pattern, so no input file is needed. The flag
        // -y overwrites an existing output, and 0.5 seconds at 10 fps gives about five frames at
        // 64x36.
        foreach (var a in new[] { "-y", "-loglevel", "error", "-f", "lavfi", "-i", "testsrc=size=64x36:rate=10", "-t", "0.5", "-pix_fmt", "yuv420p" })
            start.ArgumentList.Add(a);
        // With frag_keyframe+empty_moov, ffmpeg writes a fragmented MP4 whose moov box is empty.
        // That is the layout IsFragmented has to tell apart.
        if (fragmented) { start.ArgumentList.Add("-movflags"); start.ArgumentList.Add("frag_keyframe+empty_moov"); }
        start.ArgumentList.Add(path);
        using var ffmpeg = Process.Start(start)!;
        // Stderr is read to the end before WaitForExit, so a full pipe cannot stall ffmpeg. The
        // text it holds becomes the assertion message when the exit code is not zero.
        var errors = ffmpeg.StandardError.ReadToEnd();
        ffmpeg.WaitForExit();
        Assert.True(ffmpeg.ExitCode == 0, errors);
        return path;
    }

    [Fact]
    public void An_imported_item_is_there_when_the_library_is_opened_again()
    {
        var library = new WallpaperLibrary(Path.Combine(_dir, "lib"));
        var video = library.Import(MakeVideo("clip.mp4", fragmented: false));

        // A second instance on the same folder shows that the import was written to disk and is
        // not only held in memory.
        var reopened = new WallpaperLibrary(Path.Combine(_dir, "lib"));
        // The ids are ordered before they are compared, because the two instances may list their
        // items in different orders.
        Assert.Equal(library.Items.Select(i => i.Id).Order(), reopened.Items.Select(i => i.Id).Order());
        Assert.Equal(WallpaperKind.Video, reopened.Find(video!.Id)?.Kind);
    }

    [Fact]
    public void A_library_item_plays_as_its_own_file_with_its_own_settings_or_not_at_all_once_gone()
    {
        var library = new WallpaperLibrary(Path.Combine(_dir, "lib"));
        var video = library.Import(MakeVideo("clip.mp4", fragmented: false))!;
        // Update returns true for an item the library knows. The copy it is given carries the
        // per-item playback settings that are checked below.
        Assert.True(library.Update(video with { Fit = FitMode.Stretch, TrimStart = 0.2, MirrorHorizontal = true, TransitionId = "wipe" }));
        var site = Directory.CreateDirectory(Path.Combine(_dir, "site")).FullName;
        File.WriteAllText(Path.Combine(site, "index.html"), "<html></html>");
        // The with-expression sets AllowNetwork only on this local copy. ContentFor is then handed
        // that copy, not the stored item.
        var web = library.Import(site)! with { AllowNetwork = true };

        var played = LibraryCommands.ContentFor(library, library.Find(video.Id)!)!.Value;
        // The trim end was never set, and it comes back as positive infinity.
        Assert.Equal((WallpaperKind.Video, library.PathOf(video), FitMode.Stretch, 0.2, double.PositiveInfinity, true, "wipe"),
            (played.Kind, played.Path, played.Fit, played.TrimStart, played.TrimEnd, played.MirrorHorizontal, played.TransitionId));
        var page = LibraryCommands.ContentFor(library, web)!.Value;
        // A web item is played as the file URI of its stored path, not as a plain path.
        Assert.Equal((new Uri(library.PathOf(web)).AbsoluteUri, true), (page.Path, page.AllowNetwork));

        File.Delete(library.PathOf(video));
        // Once its stored file is deleted, the item yields null instead of content to play.
        Assert.Null(LibraryCommands.ContentFor(library, video));
    }

    [Fact]
    public void A_folder_with_an_index_is_judged_by_its_entry_and_not_by_its_own_name()
    {
        // With all three flags true, the extensionless folder path is imported. With the last two
        // flags false, the text file path is rejected.
        Assert.Equal(ImportVerdict.Imported, LibraryRules.DecideImport(true, true, true, Path.Combine(_dir, "aurora")).Verdict);
        Assert.Equal(ImportVerdict.Rejected, LibraryRules.DecideImport(true, false, false, Path.Combine(_dir, "notes.txt")).Verdict);
    }

    [Fact]
    public async Task A_reversed_copy_that_cannot_be_made_is_a_failed_result_and_not_a_throw()
    {
        var clip = Path.Combine(_dir, "clip.mp4");
        // The clip holds plain text, so no reversing attempt could succeed on it.
        File.WriteAllText(clip, "frames");

        // A tool path that does not exist has to produce a failed result, not an exception.
        var noTool = await PingPongBuilder.BuildAsync(clip, "ab", 0, double.PositiveInfinity, 2, 64, 36, 10,
            Path.Combine(_dir, "cache"), ffmpegPath: Path.Combine(_dir, "no-ffmpeg"));
        // A token that is already cancelled gives Ok false and a Problem that names the
        // cancellation.
        var cancelled = await PingPongBuilder.BuildAsync(clip, "ab", 0, double.PositiveInfinity, 2, 64, 36, 10,
            Path.Combine(_dir, "cache"), ct: new CancellationToken(true), ffmpegPath: "ffmpeg");

        Assert.False(noTool.Ok);
        Assert.Equal((false, "The reversed copy was cancelled."), (cancelled.Ok, cancelled.Problem));
    }

    [Fact]
    public void Fragmented_mp4_is_told_from_a_plain_one_by_its_boxes()
    {
        Assert.False(VideoRepackager.IsFragmented(MakeVideo("plain.mp4", fragmented: false)));
        Assert.True(VideoRepackager.IsFragmented(MakeVideo("fragments.mp4", fragmented: true)));
        File.WriteAllText(Path.Combine(_dir, "text.mp4"), "not a video at all");
        // A text file with an .mp4 name has no MP4 boxes, so it counts as not fragmented and
        // nothing is thrown.
        Assert.False(VideoRepackager.IsFragmented(Path.Combine(_dir, "text.mp4")));
    }

    /// <summary>
    /// The list holds one audio-only format, one storyboard format and five video formats. The two
    /// 720-high entries differ only in protocol.
    /// </summary>
    private const string Formats = """
        {"title":"Sea","formats":[
          {"format_id":"140","vcodec":"none","acodec":"mp4a.40.2","ext":"m4a","protocol":"https"},
          {"format_id":"sb0","vcodec":"none","ext":"mhtml","height":90},
          {"format_id":"137","vcodec":"avc1.640028","width":1920,"height":1080,"fps":30,"protocol":"https","filesize":900},
          {"format_id":"248","vcodec":"vp9","width":1920,"height":1080,"protocol":"https","filesize":800},
          {"format_id":"400","vcodec":"av01.0.12M.08","width":2560,"height":1440,"protocol":"https"},
          {"format_id":"136","vcodec":"avc1.4d401f","width":1280,"height":720,"protocol":"https"},
          {"format_id":"95","vcodec":"avc1.4d401f","width":1280,"height":720,"protocol":"m3u8_native"}]}
        """;

    [Fact]
    public void Format_list_keeps_video_streams_and_one_option_per_height()
    {
        var all = VideoFormats.Parse(Formats);
        // Parse drops the entries whose vcodec is "none", which are the audio and the storyboard,
        // and keeps source order.
        Assert.Equal(["137", "248", "400", "136", "95"], all.Select(f => f.FormatId));
        var options = VideoFormats.Options(all, new HashSet<VideoCodecFamily> { VideoCodecFamily.H264 });
        // There is one option for each height, tallest first.
        Assert.Equal([1440, 1080, 720], options.Select(o => o.Height));
        // With only H.264 decodable, the AV1 format at 1440 is the one unplayable option.
        Assert.Equal([false, true, true], options.Select(o => o.Playable));
        // Playable beats smaller-but-preferred; plain HTTP beats HLS at one height.
        Assert.Equal(["400", "137", "136"], options.Select(o => o.Format.FormatId));
        // Input that is not JSON gives an empty list instead of throwing.
        Assert.Empty(VideoFormats.Parse("not json"));
    }

    [Theory]
    [InlineData(1080, true, 1080, false)]  // the remembered height, used silently
    [InlineData(1440, false, 1080, true)]  // there, but AV1 does not decode here: asked
    [InlineData(900, true, 1080, true)]    // missing, and the person wants to be asked
    [InlineData(900, false, 720, false)]   // missing: the tallest playable below it
    [InlineData(0, false, 1080, true)]     // nothing remembered: a suggestion to confirm
    public void Resolution_choice_follows_the_preference(int preferred, bool ask, int chosen, bool mustAsk)
    {
        var options = VideoFormats.Options(VideoFormats.Parse(Formats), new HashSet<VideoCodecFamily> { VideoCodecFamily.H264 });
        // For example, preferred 900 with ask false: no option is 900 high, so the tallest
        // playable option below it, 720, is picked without asking.
        var decision = ResolutionChoice.Resolve(options, preferred, ask, screenHeight: 1080);
        Assert.Equal((chosen, mustAsk), (decision.Chosen?.Height ?? 0, decision.MustAsk));
    }

    [Fact]
    public void Tool_update_rules()
    {
        var now = new DateTime(2026, 6, 10, 12, 0, 0, DateTimeKind.Utc);
        var started = now.AddHours(-1);
        // When checking is switched off, no check is made at all.
        Assert.False(ToolUpdate.ShouldCheck(false, null, now, started));
        // Starting a minute before now is too soon for a check, even with no check on record.
        Assert.False(ToolUpdate.ShouldCheck(true, null, now, now.AddMinutes(-1)));
        Assert.True(ToolUpdate.ShouldCheck(true, null, now, started));
        // A last check a day ago is due, but one 23 hours ago is not.
        Assert.True(ToolUpdate.ShouldCheck(true, now.AddDays(-1), now, started));
        Assert.False(ToolUpdate.ShouldCheck(true, now.AddHours(-23), now, started));
        // A last-check time two hours ahead of now counts as due, so it cannot hold checks back.
        Assert.True(ToolUpdate.ShouldCheck(true, now.AddHours(2), now, started));

        // The version parts compare as numbers, so 10 beats 9, where an ordinal string compare
        // would rank 9 higher.
        Assert.True(ToolUpdate.IsNewer("2026.06.10", "2026.06.9"));
        Assert.False(ToolUpdate.IsNewer("2026.06.10", "2026.06.10"));
        // A candidate that is not a version is never newer, while a real version beats an
        // unreadable current one.
        Assert.False(ToolUpdate.IsNewer("latest", "2026.06.10"));
        Assert.True(ToolUpdate.IsNewer("2026.06.10", "garbled"));

        // Accept takes the download size, the exit code and the printed version. It returns null
        // to accept, or a reason otherwise. 1000 bytes is refused as too small, while 2,000,000
        // bytes passes.
        Assert.Contains("too small", ToolUpdate.Accept(1000, 0, "2026.06.10"));
        Assert.Contains("exit code 1", ToolUpdate.Accept(2_000_000, 1, ""));
        Assert.Contains("instead of a version", ToolUpdate.Accept(2_000_000, 0, "Error: no"));
        // A trailing newline after the printed version is still accepted.
        Assert.Null(ToolUpdate.Accept(2_000_000, 0, "2026.06.10\n"));
    }

    [Fact]
    public void Downloader_signature_check_refuses_what_it_cannot_read()
    {
        // Both an empty signature and one that cannot be checked give false instead of an
        // exception.
        Assert.False(YtDlpSignature.Verify("sums"u8.ToArray(), [], YtDlpSignature.Key));
        Assert.False(YtDlpSignature.Verify("sums"u8.ToArray(), [0x88, 0x05, 1, 2, 3, 4, 5], YtDlpSignature.Key));
    }

    [Fact]
    public void App_update_feed_is_believed_only_with_a_hash_and_from_where_the_feed_lives()
    {
        const string Feed = "https://updates.example.org/alvemex/feed.json";
        // Sixty-four hex characters is the length of a SHA-256 digest.
        var hash = new string('a', 64);
        var release = AppUpdate.ReadRelease($$"""{"version":"1.4.0","installer":"https://updates.example.org/alvemex/a.exe","sha256":"{{hash}}","notes":"Faster."}""");
        Assert.Equal(new AppRelease("1.4.0", "https://updates.example.org/alvemex/a.exe", hash, "Faster."), release);
        // A null refusal means the release is accepted.
        Assert.Null(AppUpdate.Refusal(release!, Feed, null));
        Assert.NotNull(AppUpdate.Refusal(release! with { InstallerUrl = "https://elsewhere.example.net/a.exe" }, Feed, null));
        // A dot-dot segment that climbs out of the feed's folder is refused, even on the same
        // host.
        Assert.NotNull(AppUpdate.Refusal(release! with { InstallerUrl = "https://updates.example.org/alvemex/../a.exe" }, Feed, null));
        // The third argument admits one more origin for the installer.
        Assert.Null(AppUpdate.Refusal(release! with { InstallerUrl = "https://cdn.example.net/a.exe" }, Feed, "https://cdn.example.net/"));
        Assert.NotNull(AppUpdate.Refusal(release! with { Sha256 = "abc" }, Feed, null));
        // A feed entry without a sha256 is not read as a release at all.
        Assert.Null(AppUpdate.ReadRelease("""{"version":"1.4.0","installer":"https://updates.example.org/alvemex/a.exe"}"""));

        Assert.True(AppUpdate.ShouldOffer("1.4.0", "1.3.2", null));
        // When the third argument already names the offered version, that version is not offered.
        Assert.False(AppUpdate.ShouldOffer("1.4.0", "1.3.2", "1.4.0"));
    }
}
