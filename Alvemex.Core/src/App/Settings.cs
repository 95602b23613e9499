using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Alvemex.Core.Library;
using Alvemex.Core.Playback;

namespace Alvemex.Core.App;

/// <summary>
/// All reads and writes go through one options instance, so camelCase names, string enums and
/// comment skipping apply the same way in both directions.
/// </summary>
public static class Settings
{
    /// <summary><c>%LocalAppData%\Alvemex\settings.json</c>.</summary>
    public static string DefaultPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Alvemex", "settings.json");

    /// <summary>Loads from <paramref name="path"/> (default <see cref="DefaultPath"/>). A missing file is
    /// not an error: it loads as the defaults and is written straight back, with any
    /// save error returned so the caller can surface it.</summary>
    public static (AlvemexSettings Settings, string? Problem) Load(string? path = null)
    {
        path ??= DefaultPath;
        // A missing file is written back at once, so the next launch reads a real file and a user
        // has something to edit.
        if (!File.Exists(path))
        {
            var fresh  = new AlvemexSettings();
            var problem = TrySave(fresh, path);
            return (fresh, problem);
        }

        // Any parse error, including a type mismatch inside one section, falls back to full
        // defaults rather than to a partial merge.
        try { return (Deserialize(File.ReadAllText(path)), null); }
        catch (Exception ex)
        {
            // Damage is no reason not to start. Say so and run on defaults; the file is left
            // alone rather than overwritten, so the user can still read what was in it.
            return (new AlvemexSettings(),
                $"settings file could not be read ({ex.Message}); using defaults: {path}");
        }
    }

    /// <summary>Returns <c>null</c> on success or a one-line reason on failure, so the caller surfaces
    /// it rather than guessing.</summary>
    public static string? TrySave(AlvemexSettings settings, string? path = null)
    {
        path ??= DefaultPath;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // A crash during this write can leave a truncated file; the next Load then treats it
            // as damaged and runs on defaults.
            File.WriteAllText(path, Serialize(settings));  // plain overwrite, not write-then-move
            return null;
        }
        catch (Exception ex) { return $"settings could not be saved ({ex.Message}): {path}"; }
    }

    /// <summary>Maps the old <c>power.onBatterySaver</c> rule onto <c>onPowerSaving</c> when only the old
    /// name is in the document. Once the new name's in the document, it always wins over the old one.</summary>
    private static AlvemexSettings CarryForwardRenamedRules(string json, AlvemexSettings parsed)
    {
        try
        {
            using var doc = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true,
            });
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("power", out var power) || power.ValueKind != JsonValueKind.Object)
                return parsed;
            // Presence alone counts, so even an invalid onPowerSaving value blocks the old rule
            // from being carried over.
            if (power.TryGetProperty("onPowerSaving", out _))
                return parsed;  // the new name's in the document: it wins, full stop; never overlay the old one on top
            if (!power.TryGetProperty("onBatterySaver", out var old) || old.ValueKind != JsonValueKind.String)
                return parsed;

            if (!PowerRuleParser.TryParseAction(old.GetString() ?? "", out var mapped))
                return parsed;  // not a name we recognize (hand-edit garbage): leave the default alone

            // Power can still be null here, because this runs before Deserialize fills in nulls.
            var powerSettings = parsed.Power ?? new PowerSettings();
            return parsed with { Power = powerSettings with { OnPowerSaving = mapped } };
        }
        catch (JsonException)
        {
            // JSON that reached this point already parsed once, so this only guards against a
            // divergence between the serializer and JsonDocument.
            return parsed;  // defensive-only
        }
    }

    /// <summary>Hand-editable on purpose, hence <c>WriteIndented</c>.</summary>
    public static string Serialize(AlvemexSettings settings) =>
        JsonSerializer.Serialize(settings, Json);

    public static AlvemexSettings Deserialize(string json)
    {
        // A literal "null" document deserialises to null and becomes the defaults.
        var read = JsonSerializer.Deserialize<AlvemexSettings>(json, Json) ?? new AlvemexSettings();
        // Runs before sanitising, so a carried-over rule passes through Sanitised like any other
        // value.
        read = CarryForwardRenamedRules(json, read);
        return read with
        {
            Appearance    = read.Appearance ?? new AppAppearanceSettings(),
            Power         = (read.Power ?? new PowerSettings()).Sanitised(),
            Accessibility = (read.Accessibility ?? new AccessibilitySettings()).Sanitised(),
            Web = read.Web ?? new WebSettings(),
            Tools = read.Tools ?? new ToolSettings(),
            Import        = (read.Import ?? new ImportSettings()).Sanitised(),
            Playlists     = read.Playlists ?? Array.Empty<Playlist>(),
            FlashingPaths = read.FlashingPaths ?? Array.Empty<FlashingPath>(),
            VirtualDesktopWallpapers = read.VirtualDesktopWallpapers ?? new Dictionary<string, string>(),
            MonitorWallpapers = read.MonitorWallpapers ?? MonitorAssignments.None,
            Transitions   = (read.Transitions ?? new TransitionSettings()).Sanitised(),
            Enhance       = (read.Enhance ?? new EnhanceSettings()).Sanitised(),
            Screensaver   = read.Screensaver ?? new ScreensaverSettings(),
        };
    }

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        // Enums as names, not numbers: self-describing, and a new value is a new name rather than a
        // renumbering.
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) },
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };
}
