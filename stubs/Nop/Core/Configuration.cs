// Stands in for nopCommerce's Nop.Core.Configuration.ISettings.
namespace Nop.Core.Configuration;

/// <summary>
/// Setting interface: marks a class whose properties are stored as settings
/// </summary>
public interface ISettings
{
}
