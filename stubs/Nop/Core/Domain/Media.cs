// Stands in for nopCommerce's Nop.Core.Domain.Media Picture entity and MediaSettings.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Media;

/// <summary>
/// Represents a picture
/// </summary>
public class Picture : BaseEntity
{
    public string MimeType { get; set; }
    public string SeoFilename { get; set; }
    public string AltAttribute { get; set; }
    public string TitleAttribute { get; set; }
    public bool IsNew { get; set; }
    public string VirtualPath { get; set; }
}

/// <summary>
/// Media settings
/// </summary>
public class MediaSettings : ISettings
{
    /// <summary>
    /// Gets or sets the quality of the thumbnails (JPEG/WebP)
    /// </summary>
    public int DefaultImageQuality { get; set; } = 80;
}
