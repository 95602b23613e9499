/*
 * Drives the host's command line through Program.Run with the console captured, and checks exit
 * codes, printed lines and the files left under a library root. Each test builds its inputs in its
 * own temporary folder. The Parse tests call HostOptions.Parse directly, then check how ApplyTo
 * lays the options over PowerSettings and AccessibilitySettings and which errors it reports. The
 * last tests build Program.LiveState by hand to check the startup wallpaper choice and how the
 * last wallpaper is saved. The "Console" collection keeps these tests from running alongside
 * others in it, since Console.SetOut affects the whole process.
 */
using System.Drawing;
using System.Drawing.Imaging;
using Alvemex.Core;
using Alvemex.Core.App;
using Alvemex.Core.Diagnostics;
using Alvemex.Core.Library;
using Alvemex.Core.Playback;
using Alvemex.Core.Rendering;
using Alvemex.Host;
using Xunit;

namespace Alvemex.Tests;

/// <summary>
/// The host's command line: --help and the library commands run through <c>Program.Run</c> as
/// the executable runs them, and the options with the overrides they lay over settings.json.
/// </summary>
[Collection("Console")]
public sealed class HostTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets a fresh folder and tests never
    /// share a library.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("alvemex-host-").FullName;

    /// <summary>
    /// Nothing creates this folder here; the tests look under its items and thumbs folders only
    /// after the host has run.
    /// </summary>
    string Root => Path.Combine(_dir, "library");

    public void Dispose()
    {
        // Any error from the delete is swallowed, so a failed cleanup never fails a test.
        try { Directory.Delete(_dir, recursive: true); } catch { }
    }

    /// <summary>Runs the host with these arguments; its exit code and what it printed.</summary>
    static (int Code, string Out, string Err) Host(params string[] args)
    {
        // The current writers are saved first and put back in finally, even if Run throws, so
        // later tests and the runner get their console back.
        var (was, wasErr) = (Console.Out, Console.Error);
        using var output = new StringWriter();
        using var errors = new StringWriter();
        Console.SetOut(output);
        Console.SetError(errors);
        try
        {
            // Both captures are read here, inside try, before finally swaps the writers back.
            return (Program.Run(args), output.ToString(), errors.ToString());
        }
        finally
        {
            Console.SetOut(was);
            Console.SetError(wasErr);
        }
    }

    /// <summary>
    /// The file name "dawn" becomes the entry's listed name. A second call writes over the same
    /// path, which the re-import test relies on.
    /// </summary>
    string Picture()
    {
        var path = Path.Combine(_dir, "dawn.png");
        using var bitmap = new Bitmap(64, 36);
        using (var g = Graphics.FromImage(bitmap)) g.Clear(Color.OrangeRed);
        bitmap.Save(path, ImageFormat.Png);
        return path;
    }

    /// <summary>
    /// The name "waves" becomes the listed name, and the ".mp4" extension makes the entry a video.
    /// </summary>
    string Clip()
    {
        // The library judges a video by its name and copies its bytes; a bare ftyp box is enough.
        var path = Path.Combine(_dir, "waves.mp4");
        File.WriteAllBytes(path, [0, 0, 0, 16, (byte)'f', (byte)'t', (byte)'y', (byte)'p', (byte)'i', (byte)'s', (byte)'o', (byte)'m', 0, 0, 2, 0]);
        return path;
    }

    string Page()
    {
        // The folder itself is imported, not its index.html, and its name "aurora" becomes the
        // listed name.
        var folder = Directory.CreateDirectory(Path.Combine(_dir, "aurora")).FullName;
        File.WriteAllText(Path.Combine(folder, "index.html"), "<html><body style='background:#123'></body></html>");
        return folder;
    }

    [Fact]
    public void Help_prints_the_usage_and_exits_zero()
    {
        var (code, output, _) = Host("--help");

        Assert.Equal(0, code);
        Assert.StartsWith("Alvemex host", output.TrimStart());
        Assert.Contains("--import <file|folder>", output);
    }

    [Fact]
    public void Import_of_an_image_a_video_and_a_web_folder_then_library_lists_them_with_ids_and_kinds()
    {
        // Arguments are imported in order, so imported[0] is the picture, then the clip, then the
        // page.
        var (code, output, errors) = Host("--library-root", Root,
            "--import", Picture(), "--import", Clip(), "--import", Page());

        Assert.Equal(0, code);
        Assert.Equal("", errors);
        // RemoveEmptyEntries drops the empty piece after the final newline, which leaves one
        // element per printed line.
        var imported = output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(3, imported.Length);
        Assert.All(imported, line => Assert.StartsWith("imported ", line));
        // Only the still has a thumbnail straight away; video and web get theirs once on screen.
        Assert.EndsWith("(thumbnail written)", imported[0].TrimEnd());
        // A line reads "imported <id> ...", so the second whitespace token is the id.
        var imageId = imported[0].Split(' ', StringSplitOptions.RemoveEmptyEntries)[1];
        // A still's thumbnail is written as thumbs/<id>.jpg under the root.
        Assert.True(File.Exists(Path.Combine(Root, "thumbs", imageId + ".jpg")));

        // --library comes before --library-root here, so the order of the two options does not
        // matter.
        var (listed, list, _) = Host("--library", "--library-root", Root);

        Assert.Equal(0, listed);
        // Each row splits into id, kind and name. After the three items comes a summary row,
        // checked as rows[3].
        var rows = list.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries)).ToList();
        Assert.Equal(new[] { "image", "video", "web" }, rows.Take(3).Select(r => r[1]));
        Assert.Equal(new[] { "dawn", "waves", "aurora" }, rows.Take(3).Select(r => r[2]));
        Assert.Equal(imageId, rows[0][0]);
        Assert.All(rows.Take(3), r => Assert.Matches("^[0-9a-f]{12}$", r[0]));
        Assert.StartsWith("3 item(s)", string.Join(' ', rows[3]));
    }

    [Fact]
    public void Import_refuses_an_unsupported_file_and_a_missing_path_with_the_librarys_reason_and_exits_non_zero()
    {
        // The ".txt" extension is refused, and "gone.png" is never created, so it is the missing
        // path.
        var notes = Path.Combine(_dir, "notes.txt");
        File.WriteAllText(notes, "not a wallpaper");
        var missing = Path.Combine(_dir, "gone.png");

        var (code, output, errors) = Host("--library-root", Root,
            "--import", notes, "--import", missing, "--import", Picture());

        // One refused import is enough for exit code 1, even though the picture was still
        // imported.
        Assert.Equal(1, code);
        Assert.Contains($"not imported: {notes}: '.txt' is not a supported wallpaper type", errors);
        Assert.Contains($"not imported: {missing}: file not found", errors);
        // What could be imported still was.
        Assert.StartsWith("imported ", output);
        // Each imported entry gets one folder under items, so a single folder means only the
        // picture got in.
        Assert.Single(Directory.GetDirectories(Path.Combine(Root, "items")));
    }

    [Fact]
    public void Importing_the_same_file_again_keeps_one_entry_and_says_so()
    {
        var picture = Picture();
        // The id is read from "imported <id> ..." so the second run's message can be matched
        // against it.
        var first = Host("--library-root", Root, "--import", picture).Out.Split(' ')[1];

        // Import and --library run in one call; the import message is printed before the listing.
        var (code, output, _) = Host("--library-root", Root, "--import", picture, "--library");

        Assert.Equal(0, code);
        Assert.StartsWith("already in the library: " + first, output);
        Assert.Contains("1 item(s)", output);
    }

    [Fact]
    public void Library_flags_an_entry_whose_file_is_gone()
    {
        // Deleting the copied .mp4 from its item folder leaves the library entry with no file
        // behind it.
        Host("--library-root", Root, "--import", Clip());
        foreach (var file in Directory.GetFiles(Path.Combine(Root, "items"), "*.mp4", SearchOption.AllDirectories))
            File.Delete(file);

        var (code, output, _) = Host("--library-root", Root, "--library");

        Assert.Equal(0, code);
        Assert.Contains("waves  MISSING: ", output);
        Assert.Contains("1 with the file missing", output);
    }

    [Fact]
    public void Parse_lets_the_last_value_win_except_for_import_and_rule_which_collect()
    {
        // --image and --fps keep their last value, while --import and --rule collect every value
        // in order. --volume 80 comes back as 0.8, --audio leaves Muted false, "one" maps to
        // WebMonitors.Primary, and --make-flash-clip selects the Strobing clip kind.
        var options = HostOptions.Parse([
            "--image", "a.png", "--image", "b.png", "--import", "x", "--import", "y",
            "--rule", "battery=pause", "--rule", "locked=stop", "--fps", "20", "--fps", "40",
            "--audio", "--volume", "80", "--web-monitors", "one", "--make-flash-clip", "f.mp4",
            "--playlist", "Evenings", "--library-root", "lib",
        ]);

        Assert.Equal("b.png", options.ImagePath);
        Assert.Equal(new[] { "x", "y" }, options.ImportPaths);
        Assert.Equal(new[] { "battery=pause", "locked=stop" }, options.Rules);
        Assert.Equal(40, options.FpsCap);
        Assert.False(options.Muted);
        Assert.Equal(0.8, options.Volume, 3);
        Assert.Equal(WebMonitors.Primary, options.WebMonitors);
        Assert.Equal("f.mp4", options.MakeTestClip);
        Assert.Equal(TestClip.ClipKind.Strobing, options.ClipKind);
        Assert.Equal("Evenings", options.PlaylistName);
        Assert.True(options.IsLibraryCommand);
        Assert.Empty(options.Errors);
    }

    /// <summary>
    /// Each value lies outside its range and comes back at the nearest end: 500 becomes 144, 900
    /// becomes 300, and -5 becomes 0.
    /// </summary>
    [Theory]
    [InlineData("--fps", "500", 144)]
    [InlineData("--attach-timeout", "900", 300)]
    [InlineData("--hold", "-5", 0)]
    public void Parse_clamps_numbers_into_their_range(string option, string value, int expected)
    {
        var options = HostOptions.Parse([option, value]);

        int actual = option switch
        {
            "--fps" => options.FpsCap!.Value,
            "--attach-timeout" => options.AttachTimeoutSeconds,
            _ => options.HoldSeconds,
        };
        Assert.Equal(expected, actual);
    }

    [Fact]
    public void Parse_reports_unknown_options_a_bad_gpu_and_a_value_option_with_no_value()
    {
        // Only three errors come back, none of them about "stray". A trailing --video with no
        // value is reported as an unknown option and leaves VideoPath null; the bad --gpu value
        // leaves Gpu null.
        var options = HostOptions.Parse(["--lbrary", "stray", "--gpu", "fastest", "--video"]);

        Assert.Equal(new[]
        {
            "unknown option '--lbrary'",
            "unknown --gpu value 'fastest'; expected auto, integrated or discrete",
            "unknown option '--video'",
        }, options.Errors);
        Assert.Null(options.VideoPath);
        Assert.Null(options.Gpu);
        Assert.False(options.IsLibraryCommand);
    }

    [Fact]
    public void Power_overrides_apply_the_rules_then_let_the_flags_win_and_report_bad_rules_after_parse_errors()
    {
        // "Battery = stop" is taken despite the capital letter and the spaces. "flashing=stop"
        // draws no error here, "fullscreen=nap" and "warp=pause" are refused, and --bogus is an
        // unknown option.
        var options = HostOptions.Parse([
            "--rule", "Battery = stop", "--rule", "fullscreen=nap", "--rule", "flashing=stop",
            "--rule", "warp=pause", "--fps", "12", "--gpu", "discrete", "--per-monitor", "off", "--bogus",
        ]);

        // The passed FpsCap of 60 gives way to --fps 12. Parse errors come first in the error
        // list, before the rule errors.
        var (power, bad) = options.ApplyTo(new PowerSettings { FpsCap = 60 });

        Assert.Equal(PauseAction.Stop, power.OnBattery);
        // A refused rule leaves its trigger as it was.
        Assert.Equal(new PowerSettings().OnFullscreen, power.OnFullscreen);
        Assert.Equal(12, power.FpsCap);
        Assert.Equal(GpuPreference.Discrete, power.Gpu);
        Assert.False(power.PerMonitor);
        Assert.Equal(3, bad.Count);
        Assert.Equal("unknown option '--bogus'", bad[0]);
        Assert.Contains("unknown action 'nap'", bad[1]);
        Assert.Contains("unknown trigger 'warp'", bad[2]);
    }

    [Fact]
    public void Accessibility_overrides_take_their_own_triggers_and_leave_ranges_to_sanitising()
    {
        // Only the accessibility triggers are applied here. "battery=pause" and a bare "flashing"
        // draw no error, and "reduced-motion=wobble" is refused.
        var options = HostOptions.Parse([
            "--rule", "flashing = stop", "--rule", "screen-share=keep", "--rule", "reduced-motion=wobble",
            "--rule", "battery=pause", "--rule", "flashing", "--dim", "2", "--saturation", "0.25",
            "--motion", "0.01", "--flash-guard", "off",
        ]);

        // Worked values: --dim 2 comes back as 0.9, --motion 0.01 comes back as 0.1, and
        // --saturation 0.25 is kept as given.
        var (access, bad) = options.ApplyTo(new AccessibilitySettings());

        Assert.Equal(PauseAction.Stop, access.OnFlashing);
        Assert.Equal(PauseAction.KeepRunning, access.OnScreenShare);
        Assert.Equal(new AccessibilitySettings().OnReducedMotion, access.OnReducedMotion);
        Assert.Equal(0.9, access.Dim);
        Assert.Equal(0.25, access.Saturation);
        Assert.Equal(0.1, access.MotionScale);
        Assert.False(access.FlashGuard);
        // The power trigger is the other overload's, and a token with no '=' is passed over here.
        Assert.Equal(new[] { "unknown action 'wobble' in 'reduced-motion=wobble'" }, bad);
    }

    [Fact]
    public void A_remembered_wallpaper_that_will_not_show_gives_way_to_the_still_and_stays_remembered()
    {
        var path = Path.Combine(_dir, "settings.json");
        // damaged.png is never created, so the remembered still cannot be shown.
        var last = new LastWallpaper(WallpaperKind.Image, Path.Combine(_dir, "damaged.png"));
        var settings = new AlvemexSettings { LastWallpaper = last };
        Settings.TrySave(settings, path);
        // Never attached, so no picture can be shown here.
        using var session = new WallpaperSession();
        // A fresh state is built for each call, since the call that falls back clears imagePath.
        Program.LiveState Starting() => new() { settings = settings, settingsPath = path, session = session, imagePath = last.Path };

        // When the wallpaper was asked for, the failure is returned as false. When it was not
        // asked for, the call returns true, clears imagePath, shows nothing, and leaves
        // LastWallpaper on disk unchanged.
        Assert.False(Starting().ApplyStartupWallpaper(asked: true));
        var state = Starting();
        Assert.True(state.ApplyStartupWallpaper(asked: false));
        Assert.Null(state.imagePath);
        Assert.Equal(WallpaperKind.None, session.CurrentContent.Kind);
        Assert.Equal(last, Settings.Load(path).Settings.LastWallpaper);
    }

    [Fact]
    public void A_remembered_video_outside_the_library_comes_back_with_its_mirror_and_transition()
    {
        // The clip sits under _dir, not under Root, so it is outside the library.
        var last = new LastWallpaper(WallpaperKind.Video, Clip(), MirrorHorizontal: true, TransitionId: "wipe");
        var state = new Program.LiveState
        {
            settings = new AlvemexSettings { LastWallpaper = last },
            access = new AccessibilitySettings(),
            library = new WallpaperLibrary(Root),
        };

        // With no options the call returns null, but it still sets videoPath and startupContent
        // from the remembered entry, mirror and transition included.
        Assert.Null(Program.ChooseStartupContent(HostOptions.Parse([]), state));

        Assert.Equal(last.Path, state.videoPath);
        Assert.True(state.startupContent!.Value.MirrorHorizontal);
        Assert.Equal("wipe", state.startupContent.Value.TransitionId);
    }

    [Fact]
    public void Remembering_the_wallpaper_writes_only_that_onto_the_settings_on_disk()
    {
        var path = Path.Combine(_dir, "settings.json");
        var state = new Program.LiveState { settings = new AlvemexSettings(), settingsPath = path };
        // The app turned the downloader off after the host had loaded its settings.
        Settings.TrySave(new AlvemexSettings { Tools = new ToolSettings { AutoUpdateDownloader = false } }, path);
        var last = new LastWallpaper(WallpaperKind.Image, "sea.jpg", MirrorVertical: true);

        state.RememberLast(last);

        var saved = Settings.Load(path).Settings;
        Assert.Equal(last, saved.LastWallpaper);
        Assert.False(saved.Tools.AutoUpdateDownloader);
        Assert.Equal(last, state.settings.LastWallpaper);
    }
}
