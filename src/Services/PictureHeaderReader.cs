using MelveVo.Plugin.Misc.AIPictureEnhancer.Helpers;
using Nop.Core.Caching;
using Nop.Core.Domain.Media;
using Nop.Core.Infrastructure;
using Nop.Services.Media;

namespace MelveVo.Plugin.Misc.AIPictureEnhancer.Services;

public class PictureHeaderReader
{
    #region Fields

    private const int RawProbeChunkBytes = 524288;

    private static readonly CacheKey PictureKeyWithHeader = new("Nop.picture.header.{0}") { CacheTime = 10 };

    private readonly INopFileProvider fileProvider;
    private readonly IPictureService pictureService;
    private readonly IStaticCacheManager staticCacheManager;
    private readonly MediaSettings mediaSettings;

    #endregion

    #region Ctor

    public PictureHeaderReader(INopFileProvider fileProvider,
        IPictureService pictureService,
        IStaticCacheManager staticCacheManager,
        MediaSettings mediaSettings)
    {
        this.fileProvider = fileProvider;
        this.pictureService = pictureService;
        this.staticCacheManager = staticCacheManager;
        this.mediaSettings = mediaSettings;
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
        if (await TryGetFromFileAsync(picture) is { } info)
            return info;

        var binary = await pictureService.LoadPictureBinaryAsync(picture);
        return BuildInfo(binary, binary?.Length ?? 0);
    }

    private async Task<PictureHeaderInfo> TryGetFromFileAsync(Picture picture)
    {
        if (await pictureService.IsStoreInDbAsync())
            return null;

        var currentFileExtension = await pictureService.GetFileExtensionFromMimeTypeAsync(picture.MimeType);
        var filePath = fileProvider.Combine(
            [fileProvider.GetLocalImagesPath(mediaSettings), $"{picture.Id:0000000}_0.{currentFileExtension}"]);

        var fileInfo = new FileInfo(filePath);
        if (!fileInfo.Exists || fileInfo.Length == 0)
            return null;

        var headerBytes = new byte[(int)Math.Min(fileInfo.Length, RawProbeChunkBytes)];

        await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 4096, useAsync: true);
        await stream.ReadExactlyAsync(headerBytes);

        var info = BuildInfo(headerBytes, fileInfo.Length);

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
            return await staticCacheManager.GetAsync(
                       staticCacheManager.PrepareKey(PictureKeyWithHeader, picture.Id),
                       async () => await LoadFromDbAsync(picture))
                   ?? new PictureHeaderInfo();
        }
        catch (Exception)
        {
            return new PictureHeaderInfo();
        }
    }

    public async Task RemoveAsync(int pictureId)
        => await staticCacheManager.RemoveAsync(PictureKeyWithHeader, pictureId);
    #endregion
}
