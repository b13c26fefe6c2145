/*
 * Describes one stored picture file by picture id, path, optional source hash, byte length and
 * last write time.
 */
namespace MelveVo.Plugin.Misc.AIPictureEnhancer.Services;

public class PictureFile
{
    public int PictureId { get; set; }

    public string Path { get; set; }

    public string SourceHash { get; set; }

    public long Length { get; set; }

    public DateTime CreatedOnUtc { get; set; }
}
