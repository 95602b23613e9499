using System.IO.Compression;
using System.Net.Http;

namespace Alvemex.Core.Library;

/// <summary>
/// What an install did, so the person hears it instead of finding out at the first upscale.
/// </summary>
/// <param name="Installed">True when the upscaler and its model files were put in place.</param>
/// <param name="Executable">Where the upscaler now is, when it was installed.</param>
/// <param name="Problem">Why it was not installed, when it was not.</param>
public sealed record UpscalerInstallResult(bool Installed, string? Executable, string? Problem)
{
    /// <summary>The upscaler is in place.</summary>
    public static UpscalerInstallResult Ok(string executable) => new(true, executable, null);

    /// <summary>Nothing was put in place. <paramref name="problem"/> is why.</summary>
    public static UpscalerInstallResult No(string problem) => new(false, null, problem);

    public override string ToString() => Installed
        ? $"upscaler installed at {Executable}"
        : $"upscaler not installed: {Problem}";
}

/// <summary>
/// Downloads the AI upscaler's release archive and puts the upscaler and its model files where
/// <see cref="UpscalerBinary.Locate"/> looks first (--install-upscaler).
/// </summary>
/// <remarks>
/// The archive is fetched beside the install under a temporary name, and every file taken from it
/// is written under a temporary name too; only when all of them are out is anything moved over
/// the copy in use, so a half-done install cannot be what the next upscale starts on. The model
/// files go to a "models" folder beside the executable, which is where the upscaler looks for
/// them when it is given no other folder.
/// </remarks>
public static class UpscalerInstaller
{
    /// <summary>
    /// The upscaler's published Windows release: realesrgan-ncnn-vulkan.exe, the runtime library
    /// it loads from its own folder, and a models folder holding realesrgan-x4plus.
    /// </summary>
    public const string ArchiveUrl =
        "https://github.com/xinntao/Real-ESRGAN/releases/download/v0.2.5.0/realesrgan-ncnn-vulkan-20220424-windows.zip";

    /// <summary>The folder beside the executable that holds the model files.</summary>
    public const string ModelFolderName = "models";

    /// <summary>The archive while it downloads, removed on every way out.</summary>
    const string IncomingArchiveName = "realesrgan-ncnn-vulkan.zip.incoming";

    /// <summary>Where an install into <paramref name="installDirectory"/> keeps the model files.</summary>
    public static string ModelDirectory(string installDirectory) =>
        Path.Combine(installDirectory, ModelFolderName);

    /// <summary>
    /// Downloads the release archive and installs from it. Never throws, except on cancellation.
    /// </summary>
    /// <param name="installDirectory">Where to install; <see cref="UpscalerBinary.InstallDirectory"/> when left out.</param>
    /// <param name="archiveUrl">The archive to fetch; <see cref="ArchiveUrl"/> when left out.</param>
    public static async Task<UpscalerInstallResult> RunAsync(
        string? installDirectory = null, string? archiveUrl = null, CancellationToken ct = default)
    {
        var directory = installDirectory ?? UpscalerBinary.InstallDirectory;
        var archive = Path.Combine(directory, IncomingArchiveName);
        UpscalerInstallResult result;
        try
        {
            Directory.CreateDirectory(directory);
            await ToolUpdater.DownloadAsync(archiveUrl ?? ArchiveUrl, archive, ct).ConfigureAwait(false);
            result = File.Exists(archive)
                ? Extract(archive, directory, Upscale.DefaultModel)
                : UpscalerInstallResult.No("the download produced no file");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            result = UpscalerInstallResult.No(ex.Message);
        }
        finally
        {
            // Runs on every exit, cancellation included, so no partial archive is left behind.
            try { if (File.Exists(archive)) File.Delete(archive); } catch { /* nothing useful to do about a file the OS holds */ }
        }
        Diagnostics.DiagnosticLog.Write(result.ToString());
        return result;
    }

    /// <summary>
    /// Takes the upscaler, the libraries beside it and the model's files out of a downloaded
    /// archive into <paramref name="installDirectory"/>. The archive's own folder names are never
    /// used as destinations: each file goes to a name decided here.
    /// </summary>
    public static UpscalerInstallResult Extract(string archivePath, string installDirectory, string model)
    {
        ZipArchive zip;
        try { zip = ZipFile.OpenRead(archivePath); }
        catch (InvalidDataException) { return UpscalerInstallResult.No("the download is not a zip archive"); }

        using (zip)
        {
            var exe = Find(zip, UpscalerBinary.ExecutableName);
            if (exe is null) return UpscalerInstallResult.No($"the archive holds no {UpscalerBinary.ExecutableName}");

            var plan = new List<(ZipArchiveEntry Entry, string Destination)>
            {
                (exe, Path.Combine(installDirectory, UpscalerBinary.ExecutableName)),
            };
            // The OpenMP runtime ships beside the executable and is loaded from its folder, so it
            // goes beside the installed copy too.
            var exeFolder = FolderOf(exe.FullName);
            foreach (var entry in zip.Entries)
            {
                if (entry != exe && FolderOf(entry.FullName) == exeFolder
                    && entry.Name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                    plan.Add((entry, Path.Combine(installDirectory, entry.Name)));
            }
            foreach (var file in Upscale.RequiredModelFiles(model))
            {
                var entry = Find(zip, file);
                if (entry is null) return UpscalerInstallResult.No($"the archive holds no {file}");
                plan.Add((entry, Path.Combine(ModelDirectory(installDirectory), file)));
            }
            // An empty file would pass for installed and fail at the first upscale instead.
            foreach (var (entry, _) in plan)
            {
                if (entry.Length == 0) return UpscalerInstallResult.No($"{entry.Name} in the archive is empty");
            }

            Directory.CreateDirectory(ModelDirectory(installDirectory));
            var incoming = new List<string>();
            try
            {
                foreach (var (entry, destination) in plan)
                {
                    incoming.Add(destination + ".incoming");
                    entry.ExtractToFile(destination + ".incoming", overwrite: true);
                }
                // Everything is out. Only now does the copy in use change.
                foreach (var (_, destination) in plan)
                    File.Move(destination + ".incoming", destination, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                return UpscalerInstallResult.No(ex.Message);
            }
            finally
            {
                foreach (var path in incoming)
                {
                    try { if (File.Exists(path)) File.Delete(path); } catch { /* as above */ }
                }
            }
            return UpscalerInstallResult.Ok(Path.Combine(installDirectory, UpscalerBinary.ExecutableName));
        }
    }

    /// <summary>The first file of that name anywhere in the archive, whatever its folder.</summary>
    static ZipArchiveEntry? Find(ZipArchive zip, string fileName) =>
        zip.Entries.FirstOrDefault(e => string.Equals(e.Name, fileName, StringComparison.OrdinalIgnoreCase));

    /// <summary>The folder part of an entry's name; zip names may use either separator.</summary>
    static string FolderOf(string entryName)
    {
        var name = entryName.Replace('\\', '/');
        var slash = name.LastIndexOf('/');
        return slash < 0 ? "" : name[..slash];
    }
}
