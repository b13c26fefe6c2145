// Stands in for nopCommerce's Nop.Services.Plugins IPlugin, BasePlugin, PluginDescriptor and PluginsInfo (the installed plug-ins in App_Data/plugins.json).
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Nop.Core.Infrastructure;

namespace Nop.Services.Plugins;

/// <summary>
/// Interface denoting plug-in attributes that are displayed throughout the editing interface
/// </summary>
public interface IPlugin
{
    /// <summary>
    /// Gets a configuration page URL
    /// </summary>
    string GetConfigurationPageUrl();

    /// <summary>
    /// Gets or sets the plugin descriptor
    /// </summary>
    PluginDescriptor PluginDescriptor { get; set; }

    Task InstallAsync();

    Task UninstallAsync();

    Task UpdateAsync(string currentVersion, string targetVersion);
}

/// <summary>
/// Base plugin
/// </summary>
public abstract class BasePlugin : IPlugin
{
    public virtual string GetConfigurationPageUrl() => null;

    public virtual PluginDescriptor PluginDescriptor { get; set; }

    public virtual Task InstallAsync() => Task.CompletedTask;

    public virtual Task UninstallAsync() => Task.CompletedTask;

    public virtual Task UpdateAsync(string currentVersion, string targetVersion) => Task.CompletedTask;
}

/// <summary>
/// Represents a plugin descriptor (read from plugin.json)
/// </summary>
public class PluginDescriptor
{
    public string Group { get; set; }
    public string FriendlyName { get; set; }
    public string SystemName { get; set; }
    public string Version { get; set; }
    public int DisplayOrder { get; set; }
    public string FileName { get; set; }

    /// <summary>
    /// Gets or sets the value indicating whether plugin is installed
    /// </summary>
    [JsonIgnore]
    public bool Installed { get; set; }

    /// <summary>
    /// Gets or sets the plugin's assembly
    /// </summary>
    [JsonIgnore]
    public Assembly ReferencedAssembly { get; set; }

    /// <summary>
    /// Gets or sets the plugin type (the IPlugin class)
    /// </summary>
    [JsonIgnore]
    public Type PluginType { get; set; }
}

/// <summary>
/// The loaded plug-ins and the installed ones with their versions ("~/App_Data/plugins.json")
/// </summary>
public class PluginsInfo
{
    private readonly object _lock = new();
    private readonly string _path;

    public PluginsInfo(INopFileProvider fileProvider)
    {
        _path = fileProvider.MapPath("~/App_Data/plugins.json");
        InstalledPlugins = File.Exists(_path)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_path))
            : new Dictionary<string, string>();
    }

    /// <summary>
    /// Gets the descriptors of the loaded plug-ins
    /// </summary>
    public IList<PluginDescriptor> PluginDescriptors { get; } = new List<PluginDescriptor>();

    /// <summary>
    /// Gets the installed plug-ins: system name and installed version
    /// </summary>
    public IDictionary<string, string> InstalledPlugins { get; }

    /// <summary>
    /// Adds a loaded plug-in
    /// </summary>
    public void AddPluginDescriptor(PluginDescriptor descriptor)
    {
        descriptor.Installed = InstalledPlugins.ContainsKey(descriptor.SystemName);
        PluginDescriptors.Add(descriptor);
    }

    /// <summary>
    /// Gets the descriptor of the plug-in whose assembly holds the type; null for the host's own types
    /// </summary>
    public PluginDescriptor FindPluginByTypeInAssembly(Type type)
    {
        return PluginDescriptors.FirstOrDefault(d => d.ReferencedAssembly == type.Assembly);
    }

    /// <summary>
    /// Records the plug-in as installed with its descriptor's version, or as not installed
    /// </summary>
    public void SetInstalled(PluginDescriptor descriptor, bool installed)
    {
        lock (_lock)
        {
            if (installed)
                InstalledPlugins[descriptor.SystemName] = descriptor.Version;
            else
                InstalledPlugins.Remove(descriptor.SystemName);

            descriptor.Installed = installed;
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(InstalledPlugins));
        }
    }
}
