namespace MelveVo.Plugin.Misc.AIPictureEnhancer.Domain;

public enum ImageFormat
{
    Unknown = 0,
    Jpeg,
    Png,
    Webp,
    Gif,
    Svg,
    Bmp,
    Tiff,
    Ico
}

public enum PictureKind
{
    All = 0,
    /// <summary>
    /// A product or combination picture.
    /// </summary>
    Product = 10,
    /// <summary>
    /// A picture of a category, manufacturer, store or vendor, or an otherwise uploaded, unknown picture.
    /// </summary>
    Other = 20
}
