/*
 * Runs a preview, approve, reject and restore workflow that replaces a stored picture with a
 * version enhanced by an external provider. CreatePreviewAsync checks settings, license and
 * provider readiness, inspects the stored image, sends it (re-encoded upright when needed) to the
 * provider under a timeout, post-processes the result and saves it as a preview file tagged with
 * the first 8 hex characters of the source SHA-256. ApproveAsync accepts the preview only if the
 * stored binary still matches that tag, backs up the original and swaps the picture in, while
 * RestoreAsync writes the backup back. A static per-picture semaphore table serializes these
 * operations for one picture id across all instances, and GetImageAsync reads preview or current
 * bytes without locking.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using Nop.Core.Domain.Media;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Media;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Api;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Domain;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Helpers;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Logger;

namespace MelveVo.Plugin.Misc.AIPictureEnhancer.Services;

/// <summary>
/// Apart from the static lock table, every field is a readonly injected service, so instances keep
/// no per-call state.
/// </summary>
public class EnhanceService(
    ZENDATRALogger zendatraLogger,
    ILocalizationService localizationService,
    IPictureService pictureService,
    ISettingService settingService,
    ISkiaImageService skiaImageService,
    IThumbService thumbService,
    PictureFileStore fileStore,
    PictureHeaderReader headerReader,
    ProviderFactory providerFactory,
    TestDataPlugin vsn)
{
    /// <summary>
    /// Per-picture locks that serialize preview, approve, reject and restore of the same picture.
    /// </summary>
    private static readonly ConcurrentDictionary<int, SemaphoreSlim> pictureLocks = new();

    private readonly ZENDATRALogger _logger = zendatraLogger;
    private readonly ILocalizationService _localizationService = localizationService;
    private readonly IPictureService _pictureService = pictureService;
    private readonly ISettingService _settingService = settingService;
    private readonly ISkiaImageService _skiaImageService = skiaImageService;
    private readonly IThumbService _thumbService = thumbService;
    private readonly PictureFileStore _fileStore = fileStore;
    private readonly PictureHeaderReader _headerReader = headerReader;
    private readonly ProviderFactory _providerFactory = providerFactory;
    private readonly TestDataPlugin _plugin = vsn;

    /// <summary>
    /// Localization helper used throughout the service.
    /// </summary>
    /// <param name="key">Resource name suffix.</param>
    /// <param name="args">Arguments for string formatting.</param>
    /// <returns>Localized and formatted string.</returns>
    private async Task<string> GetStringAsync(string key, params object[] args)
    {
        // Every resource key is looked up under the same prefix, so callers pass only the suffix
        // such as "MsgNotFound".
        var text = await _localizationService.GetResourceAsync("Plugins.ZENDATRA.AIPictureEnhancer." + key);

        // Text without arguments is returned as is, so braces in such a resource never reach
        // string.Format and cannot raise a FormatException.
        return args.Length == 0 ? text : string.Format(text, args);
    }

    /// <summary>
    /// Creates a localized error result.
    /// </summary>
    /// <param name="key">Resource name suffix.</param>
    /// <param name="args">Arguments for string formatting.</param>
    /// <returns>Enhancement result.</returns>
    private async Task<EnhanceResult> ErrorAsync(string key, params object[] args)
    {
        // Success is not set here, so the result carries only the localized message.
        var result = new EnhanceResult();

        result.Message = await GetStringAsync(key, args);

        return result;
    }

    /// <summary>
    /// Creates a localized skip result.
    /// </summary>
    /// <param name="key">Resource name suffix.</param>
    /// <param name="args">Arguments for string formatting.</param>
    /// <returns>Enhancement result.</returns>
    private async Task<EnhanceResult> SkipAsync(string key, params object[] args)
    {
        var result = new EnhanceResult();

        // Skipped marks outcomes where the picture was left alone for a known reason, as opposed
        // to an error.
        result.Skipped = true;
        result.Message = await GetStringAsync(key, args);

        return result;
    }

    /// <summary>
    /// Writes an optional debug log entry.
    /// </summary>
    /// <param name="settings">Settings to check for debug info.</param>
    /// <param name="message">Log message.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    private async Task LogDebugAsync(AIPictureEnhancerSettings settings, string message)
    {
        if (settings.showDebugInfo)
        {
            await _logger.LogMessageAsync(LogRedactor.Redact(message, null));
        }
    }

    private async Task<bool> IsLicenseInactiveAsync()
    {
        LicenseStatus status = await _plugin.GetLicenseStatusAsync();

        // Only these two statuses block work; any other status lets the operation proceed.
        return status is LicenseStatus.Expired or LicenseStatus.TrialExpired;
    }

    /// <summary>
    /// GetOrAdd may run the factory more than once under a race, but only one semaphore is stored
    /// per id; a count of 1 makes it an async mutex.
    /// </summary>
    private static SemaphoreSlim GetPictureLock(int pictureId) => pictureLocks.GetOrAdd(pictureId, _ => new SemaphoreSlim(1, 1));

    /// <summary>
    /// Checks whether the currently stored picture binary has the given SHA-256 hash.
    /// Any read failure counts as a mismatch.
    /// </summary>
    private async Task<bool> IsStoredPictureAsync(Picture picture, string sha256)
    {
        try
        {
            byte[] data = await _pictureService.LoadPictureBinaryAsync(picture);

            return HashHelper.AreEqual(
                HashHelper.Sha256Hex(data),
                sha256);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Updates the picture via the picture service and deletes its now-stale cached thumbs.
    /// </summary>
    /// <param name="picture">Target picture.</param>
    /// <param name="data">New picture bytes.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    private async Task ReplacePictureAsync(Picture picture, byte[] data)
    {
        try
        {
            // The picture's existing MIME type, SEO filename, alt and title are kept; thumbs are
            // deleted only after the update itself succeeds.
            await _pictureService.UpdatePictureAsync(picture.Id, data, picture.MimeType, picture.SeoFilename, picture.AltAttribute, picture.TitleAttribute, true, false);
            await _thumbService.DeletePictureThumbsAsync(picture);
        }
        finally
        {
            // Force PictureHeaderReader to re-read on the next request instead of serving stale dimensions.
            await _headerReader.RemoveAsync(picture.Id);
        }
    }

    /// <summary>
    /// Settings are loaded on each call, so a change takes effect on the next operation.
    /// </summary>
    public Task<AIPictureEnhancerSettings> LoadSettingsAsync() => _settingService.LoadSettingAsync<AIPictureEnhancerSettings>();

    public async Task<EnhanceResult> CreatePreviewAsync(int pictureId, CancellationToken cancellationToken)
    {
        AIPictureEnhancerSettings settings = await LoadSettingsAsync();

        // The enabled, license and readiness checks run before the lock is taken, so refused
        // requests never wait behind a running enhancement.
        if (!settings.Enabled)

            return await ErrorAsync("MsgDisabled");

        if (await IsLicenseInactiveAsync())

            return await ErrorAsync("MsgLicenseInactive");

        string configurationError = _providerFactory.GetReadinessError(settings);

        if (configurationError is not null)

            return new EnhanceResult { Message = configurationError };

        SemaphoreSlim pictureLock = GetPictureLock(pictureId);

        // The wait sits outside the try, so a cancelled wait throws without releasing a lock it
        // never acquired.
        await pictureLock.WaitAsync(cancellationToken);

        try
        {
            Picture? picture = await _pictureService.GetPictureByIdAsync(pictureId);

            if (picture is null)

                return await ErrorAsync("MsgNotFound", pictureId);

            byte[] original = await _pictureService.LoadPictureBinaryAsync(picture);

            if (original is null || original.Length == 0)

                return await ErrorAsync("MsgCannotRead", pictureId);

            // Inspection receives the megapixel limit; size is still checked explicitly below.
            ImageInspection inspection = _skiaImageService.Inspect(original, settings.MaxMegapixels);

            if (!ImageFormatDetector.IsProcessable(inspection.Format))
            {
                // The message names the MIME type when the format is unknown, otherwise the
                // upper-cased format name, e.g. ImageFormat.Webp gives "WEBP".
                return await SkipAsync(
                    "MsgUnsupported",
                    pictureId,
                    inspection.Format == ImageFormat.Unknown
                        ? picture.MimeType
                        : inspection.Format.ToString().ToUpperInvariant());
            }

            // This error uses the inspector's own text rather than a localized resource.
            if (!inspection.CanRead)

                return new EnhanceResult { Message = $"Picture {pictureId}: {inspection.Error}" };

            if (inspection.IsAnimated)

                return await SkipAsync("MsgAnimated", pictureId);

            // The long cast keeps the product from overflowing int, e.g. 50000x50000 is 2.5
            // billion; with a limit of 20, a 5000x4001 image (20,005,000 pixels) is skipped.
            if ((long)inspection.Width * inspection.Height > settings.MaxMegapixels * 1000000L)

                return await SkipAsync("MsgTooLarge", pictureId, inspection.Width, inspection.Height, settings.MaxMegapixels);

            byte[] bytes;
            string mimeType;

            // Original bytes go out untouched only for JPEG or PNG with EXIF orientation 1 and no
            // CMYK; a JPEG with orientation 6, or any WebP, is re-encoded upright and
            // EncodeUpright reports the resulting MIME type.
            if ((inspection.Format == ImageFormat.Jpeg || inspection.Format == ImageFormat.Png) && inspection.Orientation == 1 && !inspection.IsCmyk)
            {
                bytes = original;
                mimeType = ImageFormatDetector.GetMimeType(inspection.Format);
            }
            else
            {
                bytes = _skiaImageService.EncodeUpright(original, settings.MaxMegapixels, out mimeType);
            }

            // The extension follows the MIME type, with jpg for anything not WebP or PNG; e.g. PNG
            // picture 42 becomes "picture-42.png".
            ProviderRequest request = new()
            {
                Data = bytes,
                MimeType = mimeType,
                FileName = $"picture-{pictureId}.{(mimeType == "image/webp" ? "webp" : mimeType == "image/png" ? "png" : "jpg")}",
                Width = inspection.Width,
                Height = inspection.Height,
                HasTransparency = inspection.HasTransparency
            };

            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

            // The timeout is linked to the caller's token and clamped to 30..1800 seconds, e.g. 10
            // becomes 30 and 3600 becomes 1800.
            timeout.CancelAfter(TimeSpan.FromSeconds(Math.Clamp(settings.TimeoutSeconds, 30, 1800)));

            IPictureEnhancementProvider provider = _providerFactory.Get(settings.Provider);

            await LogDebugAsync(settings, $"Picture {pictureId}: source {inspection.Format} {inspection.Width}x{inspection.Height}, " +
                             $"{original.Length} bytes, provider {provider.Provider}.");

            ProviderResult result = await provider.EnhanceAsync(request, settings, timeout.Token);

            // Provider failures are returned with the provider's own message and nothing is
            // written to the preview store.
            if (!result.Success)
            {
                string errorMessage = $"Picture {pictureId}: {result.Message}";
                await LogDebugAsync(settings, errorMessage);

                return new EnhanceResult { Message = errorMessage };
            }

            // WebP sources use the WebP quality setting; every other format, PNG included, is
            // given the JPEG quality value.
            int quality = inspection.Format == ImageFormat.Webp ? settings.WebpQuality : settings.JpegQuality;
            byte[]? final = _skiaImageService.FinishResult(
                result.Data,
                original,
                inspection,
                quality,
                settings.MaxMegapixels,
                out string? error);

            // A null result means FinishResult rejected the provider output, and the reason
            // arrives through the out parameter.
            if (final is null)
            {
                await LogDebugAsync(settings, $"Picture {pictureId}: {error}");

                return new EnhanceResult { Message = $"Picture {pictureId}: {error}" };
            }

            // The 8-character hash prefix of the bytes read here is what ApproveAsync later
            // compares against the stored binary to detect changes made after the preview.
            await _fileStore.SavePreviewAsync(
                pictureId,
                HashHelper.Sha256Hex(original)[..8],
                inspection.Format,
                final);

            await LogDebugAsync(settings, $"Picture {pictureId} previewed: {final.Length} bytes.");

            return new EnhanceResult
            {
                Success = true,
                Message = await GetStringAsync("MsgPreviewed", pictureId),
                Width = inspection.Width,
                Height = inspection.Height,
                OriginalBytes = original.Length,
                PreviewBytes = final.Length
            };
        }
        finally
        {
            pictureLock.Release();
        }
    }

    /// <summary>
    /// Only the license is checked here, not Enabled or provider readiness, and the lock wait takes
    /// no cancellation token.
    /// </summary>
    public async Task<EnhanceResult> ApproveAsync(int pictureId)
    {
        if (await IsLicenseInactiveAsync())

            return await ErrorAsync("MsgLicenseInactive");

        AIPictureEnhancerSettings settings = await LoadSettingsAsync();

        SemaphoreSlim pictureLock = GetPictureLock(pictureId);

        await pictureLock.WaitAsync();

        try
        {
            Picture? picture = await _pictureService.GetPictureByIdAsync(pictureId);

            if (picture is null)

                return await ErrorAsync("MsgNotFound", pictureId);

            PictureFile? preview = _fileStore.FindPreview(pictureId);

            if (preview is null)

                return await SkipAsync("MsgNoPreview", pictureId);

            byte[] original = await _pictureService.LoadPictureBinaryAsync(picture);

            if (original is null || original.Length == 0)

                return await ErrorAsync("MsgChanged", pictureId);

            string originalHash = HashHelper.Sha256Hex(original);

            // If the picture changed since the preview was made, the preview is discarded so it
            // cannot overwrite newer content; the comparison ignores case.
            if (!originalHash.StartsWith(preview.SourceHash, StringComparison.OrdinalIgnoreCase))
            {
                _fileStore.DeletePreview(pictureId);

                return await ErrorAsync("MsgChanged", pictureId);
            }

            // The backup is stored under the format detected from the original bytes, which may
            // differ from the preview's format.
            ImageFormat format = ImageFormatDetector.Detect(original).Format;
            byte[] enhanced = await File.ReadAllBytesAsync(preview.Path);
            bool backupWritten = await _fileStore.SaveBackupAsync(pictureId, format, original);

            // On failure the backup is dropped only when the stored binary is verifiably still the
            // original; if it cannot be confirmed the backup stays for RestoreAsync, and the
            // exception is rethrown with the preview kept.
            try
            {
                await ReplacePictureAsync(picture, enhanced);
            }
            catch
            {
                if (backupWritten)

                    backupWritten = await IsStoredPictureAsync(picture, originalHash);

                if (backupWritten)

                    _fileStore.DeleteBackup(pictureId);

                throw;
            }

            // The preview is removed only after the replacement succeeded, so a failed approve can
            // be retried.
            _fileStore.DeletePreview(pictureId);

            await LogDebugAsync(settings, $"Picture {pictureId} approved: {original.Length} -> {enhanced.Length} bytes.");

            return new EnhanceResult { Success = true, Message = await GetStringAsync("MsgApproved", pictureId) };
        }
        finally
        {
            pictureLock.Release();
        }
    }

    /// <summary>
    /// Rejecting needs no license or settings check; it only discards the pending preview.
    /// </summary>
    public async Task<EnhanceResult> RejectAsync(int pictureId)
    {
        SemaphoreSlim pictureLock = GetPictureLock(pictureId);

        await pictureLock.WaitAsync();

        try
        {
            if (_fileStore.FindPreview(pictureId) is null)

                return await SkipAsync("MsgNoPreview", pictureId);

            _fileStore.DeletePreview(pictureId);

            return new EnhanceResult { Success = true, Message = await GetStringAsync("MsgRejected", pictureId) };
        }
        finally
        {
            pictureLock.Release();
        }
    }

    /// <summary>
    /// Restore has no license or Enabled check, so originals can be brought back while the plugin
    /// is inactive.
    /// </summary>
    public async Task<EnhanceResult> RestoreAsync(int pictureId)
    {
        AIPictureEnhancerSettings settings = await LoadSettingsAsync();

        SemaphoreSlim pictureLock = GetPictureLock(pictureId);

        await pictureLock.WaitAsync();

        try
        {
            Picture? picture = await _pictureService.GetPictureByIdAsync(pictureId);

            if (picture is null)

                return await ErrorAsync("MsgNotFound", pictureId);

            PictureFile? backup = _fileStore.FindBackup(pictureId);

            if (backup is null)

                return await SkipAsync("MsgNoBackup", pictureId);

            byte[] original = await File.ReadAllBytesAsync(backup.Path);

            // An empty backup file is reported as no backup and left in place.
            if (original.Length == 0)

                return await ErrorAsync("MsgNoBackup", pictureId);

            // Backup and preview files are deleted only after the restored bytes are written; if
            // ReplacePictureAsync throws, both remain.
            await ReplacePictureAsync(picture, original);
            _fileStore.DeleteBackup(pictureId);
            _fileStore.DeletePreview(pictureId);

            await LogDebugAsync(settings, $"Picture {pictureId} restored: {original.Length} bytes.");

            return new EnhanceResult { Success = true, Message = await GetStringAsync("MsgRestored", pictureId) };
        }
        finally
        {
            pictureLock.Release();
        }
    }

    /// <summary>
    /// Reads happen without the picture lock; null means no preview file, no picture or an empty
    /// binary, and the format is always detected from the bytes themselves.
    /// </summary>
    public async Task<(byte[] Bytes, ImageFormat Format)?> GetImageAsync(int pictureId, bool preview)
    {
        if (preview)
        {
            PictureFile? file = _fileStore.FindPreview(pictureId);

            if (file is null)

                return null;

            byte[] data = await File.ReadAllBytesAsync(file.Path);

            return (data, ImageFormatDetector.Detect(data).Format);
        }

        Picture? picture = await _pictureService.GetPictureByIdAsync(pictureId);

        if (picture is null)

            return null;

        byte[] bytes = await _pictureService.LoadPictureBinaryAsync(picture);

        // An empty stored binary is treated the same as a missing picture.
        return bytes is null || bytes.Length == 0 ? null : (bytes, ImageFormatDetector.Detect(bytes).Format);
    }
}
