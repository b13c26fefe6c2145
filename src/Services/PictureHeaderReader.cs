/*
 * Reads a picture's image format, width, height, animation flag and byte length, and caches the
 * result per picture id. GetAsync checks the static cache first. On a miss, LoadFromDbAsync tries
 * to read only the first chunk of the local image file. If that gives nothing usable, it loads the
 * whole binary through the picture service. RemoveAsync drops a cached entry, so call it after a
 * picture's bytes change, or GetAsync keeps returning the old header.
 */
using MelveVo.Plugin.Misc.AIPictureEnhancer.Helpers;
using Nop.Core.Caching;
using Nop.Core.Domain.Media;
using Nop.Core.Infrastructure;
using Nop.Services.Media;

namespace MelveVo.Plugin.Misc.AIPictureEnhancer.Services;

public class PictureHeaderReader
{
    #region Fields

    private const int RawProbeChunkBytes = AIPictureEnhancerDefaults.HeaderReadBytes;

    private static readonly CacheKey PictureKeyWithHeader = new("Nop.picture.header.{0}") { CacheTime = AIPictureEnhancerDefaults.HeaderCacheMinutes };

    private readonly INopFileProvider _fileProvider;
    private readonly IPictureService _pictureService;
    private readonly IStaticCacheManager _staticCacheManager;
    private readonly MediaSettings _mediaSettings;

    #endregion

    #region Ctor

    public PictureHeaderReader(INopFileProvider fileProvider,
        IPictureService pictureService,
        IStaticCacheManager staticCacheManager,
        MediaSettings mediaSettings)
    {
        _fileProvider = fileProvider;
        _pictureService = pictureService;
        _staticCacheManager = staticCacheManager;
        _mediaSettings = mediaSettings;
    }

    #endregion

    #region Utility

    private static PictureHeaderInfo BuildInfo(byte[] headerBytes, long fullLength)
    {
        var detected = ImageFormatDetector.Detect(headerBytes);
        return new PictureHeaderInfo
        {
            Format = detected.Format,
            Width = detected.Width,
            Height = detected.Height,
            IsAnimated = detected.IsAnimated,
            Length = fullLength
        };
    }

    private async Task<PictureHeaderInfo> LoadFromDbAsync(Picture picture)
    {
        // A null result means pictures are stored in the database, the file is missing or empty,
        // or the first chunk was too short to hold the dimensions. In each case the full binary is
        // loaded instead.
        if (await TryGetFromFileAsync(picture) is { } info)
            return info;

        var binary = await _pictureService.LoadPictureBinaryAsync(picture);
        // A null binary is reported with length 0.
        return BuildInfo(binary, binary?.Length ?? 0);
    }

    private async Task<PictureHeaderInfo> TryGetFromFileAsync(Picture picture)
    {
        if (await _pictureService.IsStoreInDbAsync())
            return null;

        var currentFileExtension = await _pictureService.GetFileExtensionFromMimeTypeAsync(picture.MimeType);
        var filePath = _fileProvider.Combine(
            [_fileProvider.GetLocalImagesPath(_mediaSettings), $"{picture.Id:0000000}_0.{currentFileExtension}"]);

        var fileInfo = new FileInfo(filePath);
        if (!fileInfo.Exists || fileInfo.Length == 0)
            return null;

        // Reads at most RawProbeChunkBytes. A file of 500 bytes, if that is below the limit, is
        // read whole, so the int cast cannot overflow.
        var headerBytes = new byte[(int)Math.Min(fileInfo.Length, RawProbeChunkBytes)];

        await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 4096, useAsync: true);
        // Throws if the file shrinks before it is read; GetAsync catches that.
        await stream.ReadExactlyAsync(headerBytes);

        var info = BuildInfo(headerBytes, fileInfo.Length);

        // A processable format with width 0 after only a partial read means the dimensions lie
        // past the chunk, so the full binary is loaded instead.
        if (ImageFormatDetector.IsProcessable(info.Format) && info.Width == 0 &&
            headerBytes.Length < fileInfo.Length)
            return null;

        return info;
    }

    #endregion

    #region Methods
    public async Task<PictureHeaderInfo> GetAsync(Picture picture)
    {
        ArgumentNullException.ThrowIfNull(picture);

        try
        {
            // A null from the loader is replaced by an empty info, so callers never receive null.
            return await _staticCacheManager.GetAsync(
                       _staticCacheManager.PrepareKey(PictureKeyWithHeader, picture.Id),
                       async () => await LoadFromDbAsync(picture))
                   ?? new PictureHeaderInfo();
        }
        catch (Exception)
        {
            // Any failure in lookup or loading yields an empty info instead of an exception.
            return new PictureHeaderInfo();
        }
    }

    public async Task RemoveAsync(int pictureId)
        => await _staticCacheManager.RemoveAsync(PictureKeyWithHeader, pictureId);
    #endregion
}
