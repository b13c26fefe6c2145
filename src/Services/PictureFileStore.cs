/*
 * Keeps backup and preview copies of picture bytes in two folders under the local images path.
 * Each file name holds the picture id, and preview names also hold an eight-hex-digit source hash.
 * Listing and lookup methods enumerate a folder and parse each name into a PictureFile with one
 * regex. A name is treated as a preview or a backup by whether the hash is present. Writes go to a
 * temporary file, which is read back and compared by SHA-256 before it replaces the target.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Nop.Core;
using Nop.Core.Domain.Media;
using Nop.Core.Infrastructure;
using Nop.Services.Media;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Domain;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Helpers;

namespace MelveVo.Plugin.Misc.AIPictureEnhancer.Services;

public class PictureFileStore
{
    /// <summary>
    /// Group 1 is the decimal id and group 2 the optional hash, so 42.png and 42_0a1b2c3d.webp
    /// match. A temporary name such as 42.png.tmp fails because the extension may not contain a
    /// dot.
    /// </summary>
    private static readonly Regex PreviewNamePattern = new(
        @"^(\d+)(?:_([0-9a-f]{8}))?\.[A-Za-z0-9]+$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private readonly INopFileProvider _fileProvider;
    private readonly MediaSettings _mediaSettings;

    public PictureFileStore(INopFileProvider fileProvider, MediaSettings mediaSettings)
    {
        _fileProvider = fileProvider;
        _mediaSettings = mediaSettings;
    }

    /// <summary>
    /// Each read of either folder property calls CreateDirectory, so the folder exists before any
    /// enumeration or write.
    /// </summary>
    public string BackupFolder => EnsureFolder("AIPictureBackups");

    public string PreviewFolder => EnsureFolder("AIPictureProcessing");

    public IDictionary<int, PictureFile> GetPreviews()
    {
        var result = new Dictionary<int, PictureFile>();

        foreach (var file in GetDataFiles(PreviewFolder, "*"))
        {
            if (file.SourceHash is null)
                continue;

            // When several previews share an id, the one with the latest write time is kept.
            if (!result.TryGetValue(file.PictureId, out var existing) || existing.CreatedOnUtc < file.CreatedOnUtc)
                result[file.PictureId] = file;
        }

        return result;
    }

    public IDictionary<int, PictureFile> GetBackups()
    {
        var result = new Dictionary<int, PictureFile>();

        foreach (var file in GetDataFiles(BackupFolder, "*"))
        {
            // Hashed names belong to previews and are skipped even if they sit in the backup
            // folder.
            if (file.SourceHash is not null)
                continue;

            // If one id has backups with several extensions, the last one enumerated wins.
            result[file.PictureId] = file;
        }

        return result;
    }

    public PictureFile FindPreview(int pictureId)
    {
        PictureFile result = null;

        // The id_ pattern only prefilters; a name must also pass the regex and carry a hash.
        foreach (var file in GetDataFiles(PreviewFolder, pictureId.ToString(CultureInfo.InvariantCulture) + "_*"))
        {
            if (file.PictureId != pictureId || file.SourceHash is null)
                continue;

            if (result is null || result.CreatedOnUtc < file.CreatedOnUtc)
                result = file;
        }

        return result;
    }

    public PictureFile FindBackup(int pictureId)
    {
        // Returns the first match found; if one id has files with several extensions, which one
        // comes first depends on enumeration order.
        foreach (var file in GetDataFiles(BackupFolder, pictureId.ToString(CultureInfo.InvariantCulture) + ".*"))
        {
            if (file.PictureId == pictureId && file.SourceHash is null)
                return file;
        }

        return null;
    }

    public async Task SavePreviewAsync(int pictureId, string sourceHash, ImageFormat format, byte[] data)
    {
        // Older previews for this id are removed first, so a new hash or format leaves a single
        // preview.
        DeletePreview(pictureId);

        var path = _fileProvider.Combine(PreviewFolder, pictureId.ToString(CultureInfo.InvariantCulture) +
            "_" + sourceHash + FormatExtension(format));

        await WriteVerifiedAsync(path, data);
    }

    public async Task<bool> SaveBackupAsync(int pictureId, ImageFormat format, byte[] data)
    {
        // An existing backup is never overwritten, so the first saved bytes survive and false
        // means nothing was written.
        if (FindBackup(pictureId) is not null)
            return false;

        var path = _fileProvider.Combine(BackupFolder, pictureId.ToString(CultureInfo.InvariantCulture) +
            FormatExtension(format));

        await WriteVerifiedAsync(path, data);

        return true;
    }

    public void DeletePreview(int pictureId)
    {
        foreach (var file in GetDataFiles(PreviewFolder, pictureId.ToString(CultureInfo.InvariantCulture) + "_*"))
        {
            if (file.PictureId == pictureId)
                File.Delete(file.Path);
        }
    }

    public void DeleteBackup(int pictureId)
    {
        // The id.* pattern also matches leftover names like 42.png.tmp, but the regex rejects
        // them, so only parsed names are deleted.
        foreach (var file in GetDataFiles(BackupFolder, pictureId.ToString(CultureInfo.InvariantCulture) + ".*"))
        {
            if (file.PictureId == pictureId)
                File.Delete(file.Path);
        }
    }

    public (int Count, long Bytes) GetBackupStatistics()
    {
        var count = 0;
        var bytes = 0L;
        // Totals come from GetBackups, so each id is counted once.
        foreach (var file in GetBackups().Values)
        {
            count++;
            bytes += file.Length;
        }
        return (count, bytes);
    }

    private string EnsureFolder(string name)
    {
        var folder = _fileProvider.Combine(
            _fileProvider.GetLocalImagesPath(_mediaSettings, null),
            name);

        _fileProvider.CreateDirectory(folder);

        return folder;
    }

    private static string FormatExtension(ImageFormat format)
    {
        return ImageFormatDetector.GetExtension(format);
    }

    private static async Task WriteVerifiedAsync(string path, byte[] data)
    {
        var temporaryPath = path + ".tmp";

        try
        {
            // FileShare.None keeps other handles out during the write, and WriteThrough asks the
            // system to write through its cache to the device.
            await using (var stream = new FileStream(
                temporaryPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                81920,
                FileOptions.WriteThrough))
            {
                await stream.WriteAsync(data);
                await stream.FlushAsync();
            }

            // Reading the bytes back and comparing hashes catches a truncated or altered write
            // before the target is replaced.
            var persisted = await File.ReadAllBytesAsync(temporaryPath);
            if (!HashHelper.AreEqual(HashHelper.Sha256Hex(persisted), HashHelper.Sha256Hex(data)))
                throw new IOException("The temporary image file did not match its source bytes: " + path);

            // Overwrite is allowed, so an older file with the same name is replaced by the move.
            File.Move(temporaryPath, path, true);
        }
        catch
        {
            // On any failure the temporary file is removed and the original exception is rethrown.
            TryDelete(temporaryPath);
            throw;
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static IEnumerable<PictureFile> GetDataFiles(string folder, string pattern)
    {
        // Only the top folder is scanned, and names the regex rejects are dropped.
        foreach (var path in Directory.EnumerateFiles(folder, pattern, SearchOption.TopDirectoryOnly))
        {
            var file = FromPath(path);

            if (file is not null)
                yield return file;
        }
    }

    private static PictureFile FromPath(string path)
    {
        var match = PreviewNamePattern.Match(System.IO.Path.GetFileName(path));

        // NumberStyles.None rejects signs and spaces, and ids too large for int also fail, so such
        // files are ignored.
        if (!match.Success || !int.TryParse(
            match.Groups[1].Value,
            NumberStyles.None,
            CultureInfo.InvariantCulture,
            out var pictureId))
        {
            return null;
        }

        var info = new FileInfo(path);
        // The hash is lowercased because the regex ignores case. A file that vanished after
        // listing gets length 0 and DateTime.MinValue.
        return new PictureFile
        {
            PictureId = pictureId,
            Path = path,
            SourceHash = match.Groups[2].Success ? match.Groups[2].Value.ToLowerInvariant() : null,
            Length = info.Exists ? info.Length : 0,
            CreatedOnUtc = info.Exists ? info.LastWriteTimeUtc : DateTime.MinValue
        };
    }
}
