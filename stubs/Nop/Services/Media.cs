// Stands in for nopCommerce's Nop.Services.Media IPictureService/PictureService and IThumbService/ThumbService (pictures stored as files "{id:0000000}_0.{ext}" in the images folder, thumbs resized with SkiaSharp).
using Nop.Core;
using Nop.Core.Domain.Media;
using Nop.Core.Events;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Events;
using SkiaSharp;

namespace Nop.Services.Media;

/// <summary>
/// Picture service interface
/// </summary>
public interface IPictureService
{
    Task<Picture> GetPictureByIdAsync(int pictureId);

    /// <summary>
    /// Gets the loaded picture binary (empty when there is no file)
    /// </summary>
    Task<byte[]> LoadPictureBinaryAsync(Picture picture);

    /// <summary>
    /// Gets a value indicating whether the images should be stored in data base
    /// </summary>
    Task<bool> IsStoreInDbAsync();

    /// <summary>
    /// Returns the file extension from mime type
    /// </summary>
    Task<string> GetFileExtensionFromMimeTypeAsync(string mimeType);

    /// <summary>
    /// Get a picture URL (of a thumb of targetSize pixels, 0: full size) and the picture
    /// </summary>
    Task<(string Url, Picture Picture)> GetPictureUrlAsync(Picture picture, int targetSize = 0, bool showDefaultPicture = true, string storeLocation = null);

    Task<Picture> InsertPictureAsync(byte[] pictureBinary, string mimeType, string seoFilename,
        string altAttribute = null, string titleAttribute = null, bool isNew = true, bool validateBinary = true);

    /// <summary>
    /// Updates the picture (publishes EntityUpdatedEvent&lt;Picture&gt;)
    /// </summary>
    Task<Picture> UpdatePictureAsync(int pictureId, byte[] pictureBinary, string mimeType, string seoFilename,
        string altAttribute = null, string titleAttribute = null, bool isNew = true, bool validateBinary = true);

    /// <summary>
    /// Deletes the picture (publishes EntityDeletedEvent&lt;Picture&gt;)
    /// </summary>
    Task DeletePictureAsync(Picture picture);
}

/// <summary>
/// Picture thumbs service interface
/// </summary>
public interface IThumbService
{
    /// <summary>
    /// Get the local path of a thumb file
    /// </summary>
    Task<string> GetThumbLocalPathAsync(string thumbFileName);

    /// <summary>
    /// Delete the picture's thumbs
    /// </summary>
    Task DeletePictureThumbsAsync(Picture picture);
}

/// <summary>
/// Thumbs in the "thumbs" folder of the images folder
/// </summary>
public class ThumbService(INopFileProvider fileProvider, MediaSettings mediaSettings) : IThumbService
{
    private readonly INopFileProvider _fileProvider = fileProvider;
    private readonly MediaSettings _mediaSettings = mediaSettings;

    private string GetThumbsPath()
    {
        var path = _fileProvider.GetLocalImagesPath(_mediaSettings, "thumbs");
        _fileProvider.CreateDirectory(path);

        return path;
    }

    /// <summary>
    /// MediaSettings.MultipleThumbDirectories is ignored here. With it set, nopCommerce puts thumbs
    /// in subfolders named after the start of the file name.
    /// </summary>
    public Task<string> GetThumbLocalPathAsync(string thumbFileName)
    {
        return Task.FromResult(_fileProvider.Combine(GetThumbsPath(), thumbFileName));
    }

    public Task DeletePictureThumbsAsync(Picture picture)
    {
        foreach (var file in Directory.EnumerateFiles(GetThumbsPath(), $"{picture.Id:0000000}*.*"))
            File.Delete(file);

        return Task.CompletedTask;
    }
}

/// <summary>
/// Pictures kept as files in the images folder
/// </summary>
public class PictureService(IRepository<Picture> pictureRepository, INopFileProvider fileProvider, IThumbService thumbService,
    IEventPublisher eventPublisher, IWebHelper webHelper, MediaSettings mediaSettings) : IPictureService
{
    private const string DefaultImageFileName = "default-image.png";

    private readonly IRepository<Picture> _pictureRepository = pictureRepository;
    private readonly INopFileProvider _fileProvider = fileProvider;
    private readonly IThumbService _thumbService = thumbService;
    private readonly IEventPublisher _eventPublisher = eventPublisher;
    private readonly IWebHelper _webHelper = webHelper;
    private readonly MediaSettings _mediaSettings = mediaSettings;

    #region Utilities

    private async Task<string> GetPictureLocalPathAsync(int pictureId, string mimeType)
    {
        var extension = await GetFileExtensionFromMimeTypeAsync(mimeType);

        return _fileProvider.Combine(_fileProvider.GetLocalImagesPath(_mediaSettings), $"{pictureId:0000000}_0.{extension}");
    }

    private byte[] ResizeForThumb(byte[] binary, int targetSize, string extension)
    {
        SKEncodedImageFormat? format = extension switch
        {
            "jpeg" or "jpg" or "pjpeg" => SKEncodedImageFormat.Jpeg,
            "png" => SKEncodedImageFormat.Png,
            "webp" => SKEncodedImageFormat.Webp,
            _ => null
        };
        if (format is null)
            return binary;

        using var codec = SKCodec.Create(new SKMemoryStream(binary));
        using var bitmap = codec is null ? null : SKBitmap.Decode(codec);
        if (bitmap is null || Math.Max(bitmap.Width, bitmap.Height) <= targetSize)
            return binary;

        var scale = (double)targetSize / Math.Max(bitmap.Width, bitmap.Height);
        var info = new SKImageInfo(Math.Max(1, (int)Math.Round(bitmap.Width * scale)), Math.Max(1, (int)Math.Round(bitmap.Height * scale)));
        using var resized = bitmap.Resize(info, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
        using var data = resized.Encode(format.Value, _mediaSettings.DefaultImageQuality);

        return data.ToArray();
    }

    /// <summary>
    /// The grey 100x100 PNG written when the default image is missing is stub behavior, and its URL
    /// is never resized to targetSize. nopCommerce ships that file and returns a thumb of it for a
    /// non-zero size.
    /// </summary>
    private string GetDefaultPictureUrl(string storeLocation)
    {
        var path = _fileProvider.Combine(_fileProvider.GetLocalImagesPath(_mediaSettings), DefaultImageFileName);
        if (!File.Exists(path))
        {
            using var bitmap = new SKBitmap(100, 100);
            bitmap.Erase(new SKColor(0xDD, 0xDD, 0xDD));
            using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
            File.WriteAllBytes(path, data.ToArray());
        }

        return storeLocation + "images/" + DefaultImageFileName;
    }

    #endregion

    #region Methods

    public Task<Picture> GetPictureByIdAsync(int pictureId)
    {
        return _pictureRepository.GetByIdAsync(pictureId);
    }

    public async Task<byte[]> LoadPictureBinaryAsync(Picture picture)
    {
        ArgumentNullException.ThrowIfNull(picture);
        var path = await GetPictureLocalPathAsync(picture.Id, picture.MimeType);

        return File.Exists(path) ? await File.ReadAllBytesAsync(path) : Array.Empty<byte>();
    }

    /// <summary>
    /// Always false, because pictures live only as files. nopCommerce reads the
    /// Media.Images.StoreInDB setting.
    /// </summary>
    public Task<bool> IsStoreInDbAsync()
    {
        return Task.FromResult(false);
    }

    /// <summary>
    /// Returns the subtype before any '+' as it is, so 'image/pjpeg' gives 'pjpeg'. nopCommerce
    /// renames pjpeg to jpg, x-png to png and x-icon to ico.
    /// </summary>
    public Task<string> GetFileExtensionFromMimeTypeAsync(string mimeType)
    {
        if (string.IsNullOrEmpty(mimeType))
            return Task.FromResult<string>(null);

        var subtype = mimeType.Split('/').Last().Split('+')[0].Trim().ToLowerInvariant();

        return Task.FromResult(subtype);
    }

    public async Task<(string Url, Picture Picture)> GetPictureUrlAsync(Picture picture, int targetSize = 0, bool showDefaultPicture = true, string storeLocation = null)
    {
        storeLocation ??= _webHelper.GetStoreLocation();
        var binary = picture is null ? Array.Empty<byte>() : await LoadPictureBinaryAsync(picture);
        if (binary.Length == 0)
            return (showDefaultPicture ? GetDefaultPictureUrl(storeLocation) : string.Empty, picture);

        var extension = await GetFileExtensionFromMimeTypeAsync(picture.MimeType);
        var seoPart = string.IsNullOrEmpty(picture.SeoFilename) ? string.Empty : "_" + picture.SeoFilename;
        var thumbFileName = targetSize == 0
            ? $"{picture.Id:0000000}{seoPart}.{extension}"
            : $"{picture.Id:0000000}{seoPart}_{targetSize}.{extension}";
        var thumbPath = await _thumbService.GetThumbLocalPathAsync(thumbFileName);

        if (!File.Exists(thumbPath))
            await File.WriteAllBytesAsync(thumbPath, targetSize == 0 ? binary : ResizeForThumb(binary, targetSize, extension));

        return (storeLocation + "images/thumbs/" + thumbFileName, picture);
    }

    /// <summary>
    /// validateBinary is ignored: the binary is saved as given, without nopCommerce's resizing to
    /// MediaSettings.MaximumImageSize.
    /// </summary>
    public async Task<Picture> InsertPictureAsync(byte[] pictureBinary, string mimeType, string seoFilename,
        string altAttribute = null, string titleAttribute = null, bool isNew = true, bool validateBinary = true)
    {
        var picture = new Picture
        {
            MimeType = CommonHelper.EnsureMaximumLength(mimeType, 20),
            SeoFilename = CommonHelper.EnsureMaximumLength(seoFilename, 100),
            AltAttribute = altAttribute,
            TitleAttribute = titleAttribute,
            IsNew = isNew
        };
        await _pictureRepository.InsertAsync(picture);
        await File.WriteAllBytesAsync(await GetPictureLocalPathAsync(picture.Id, picture.MimeType), pictureBinary);

        return picture;
    }

    /// <summary>
    /// validateBinary is ignored and old thumbs are not deleted, whereas nopCommerce deletes them
    /// when the SEO filename changes. GetPictureUrlAsync only writes a thumb whose file is missing,
    /// so a thumb with an unchanged name keeps showing the old image.
    /// </summary>
    public async Task<Picture> UpdatePictureAsync(int pictureId, byte[] pictureBinary, string mimeType, string seoFilename,
        string altAttribute = null, string titleAttribute = null, bool isNew = true, bool validateBinary = true)
    {
        var picture = await GetPictureByIdAsync(pictureId);
        if (picture is null)
            return null;

        var oldPath = await GetPictureLocalPathAsync(picture.Id, picture.MimeType);

        picture.MimeType = CommonHelper.EnsureMaximumLength(mimeType, 20);
        picture.SeoFilename = CommonHelper.EnsureMaximumLength(seoFilename, 100);
        picture.AltAttribute = altAttribute;
        picture.TitleAttribute = titleAttribute;
        picture.IsNew = isNew;
        await _pictureRepository.UpdateAsync(picture);

        var newPath = await GetPictureLocalPathAsync(picture.Id, picture.MimeType);
        if (oldPath != newPath && File.Exists(oldPath))
            File.Delete(oldPath);
        await File.WriteAllBytesAsync(newPath, pictureBinary);

        await _eventPublisher.PublishAsync(new EntityUpdatedEvent<Picture>(picture));

        return picture;
    }

    public async Task DeletePictureAsync(Picture picture)
    {
        ArgumentNullException.ThrowIfNull(picture);

        await _thumbService.DeletePictureThumbsAsync(picture);
        var path = await GetPictureLocalPathAsync(picture.Id, picture.MimeType);
        if (File.Exists(path))
            File.Delete(path);

        await _pictureRepository.DeleteAsync(picture);
        await _eventPublisher.PublishAsync(new EntityDeletedEvent<Picture>(picture));
    }

    #endregion
}
