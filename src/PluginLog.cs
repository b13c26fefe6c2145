/*
 * Holds constants that identify the plugin. They include the release number compared with stored
 * settings during updates, and system name strings, the first of which keys locale resource
 * removal at uninstall. A folder name is also defined here.
 */
namespace MelveVo.Plugin.Misc.AIPictureEnhancer;

public static class PluginLog
{
    /// <summary>
    /// The plugin release version recorded in settings after an update.
    /// </summary>
    public const int ReleaseVersion = 100;

    public static string SystemName => "MelveVo.Plugin.Misc.AIPictureEnhancer";
    public static string SystemName2 => "MelveVo.Plugin.Misc.AIPictureEnhancer";
    public static string SystemName2All => "MelveVo.Plugin.Misc.AIPictureEnhancer.All";
    public static string SystemName3 => "MelveVo.Plugin.Misc.AIPictureEnhancer.PictureEditor";
    public static string Folder => "MelveVo.AIPictureEnhancer";
    public static DateTime NopCommerceReleaseDate => new(2026, 10, 27);
}
