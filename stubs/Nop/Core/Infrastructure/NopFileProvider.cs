// Stands in for nopCommerce's Nop.Core.Infrastructure.INopFileProvider and NopFileProvider.
using Nop.Core.Domain.Media;

namespace Nop.Core.Infrastructure;

/// <summary>
/// A file provider abstraction
/// </summary>
public interface INopFileProvider
{
    /// <summary>
    /// Combines an array of strings into a path
    /// </summary>
    string Combine(params string[] paths);

    /// <summary>
    /// Creates all directories and subdirectories in the specified path unless they already exist
    /// </summary>
    void CreateDirectory(string path);

    /// <summary>
    /// Returns the file name and extension of the specified path string
    /// </summary>
    string GetFileName(string path);

    /// <summary>
    /// Maps a virtual path ("~/...") to a physical disk path; "~/App_Data/..." maps into the host's data folder
    /// </summary>
    string MapPath(string path);

    /// <summary>
    /// Gets the absolute path of the local images folder
    /// </summary>
    string GetLocalImagesPath(MediaSettings mediaSettings, string path = null);
}

/// <summary>
/// File provider over the host's content root and data folder
/// </summary>
public class NopFileProvider(string contentRootPath, string dataPath) : INopFileProvider
{
    private const string DataFolderName = "App_Data";

    private readonly string _contentRootPath = Path.GetFullPath(contentRootPath);
    private readonly string _dataPath = Path.GetFullPath(dataPath);

    public string Combine(params string[] paths)
    {
        return Path.Combine(paths);
    }

    public void CreateDirectory(string path)
    {
        Directory.CreateDirectory(path);
    }

    public string GetFileName(string path)
    {
        return Path.GetFileName(path);
    }

    public string MapPath(string path)
    {
        var relative = (path ?? string.Empty).TrimStart('~').TrimStart('/', '\\').Replace('\\', '/');
        var parts = relative.Split('/', StringSplitOptions.RemoveEmptyEntries);

        if (parts.Length > 0 && parts[0].Equals(DataFolderName, StringComparison.OrdinalIgnoreCase))
            return Path.Combine([_dataPath, .. parts.Skip(1)]);

        return Path.Combine([_contentRootPath, .. parts]);
    }

    public string GetLocalImagesPath(MediaSettings mediaSettings, string path = null)
    {
        var imagesPath = Path.Combine(_dataPath, "images");
        Directory.CreateDirectory(imagesPath);

        return string.IsNullOrEmpty(path) ? imagesPath : Path.Combine(imagesPath, path);
    }
}
