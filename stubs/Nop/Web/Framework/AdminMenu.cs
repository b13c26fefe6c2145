// Stands in for nopCommerce's Nop.Web.Framework.Menu.AdminMenuItem.
namespace Nop.Web.Framework.Menu;

/// <summary>
/// Represents an admin menu item
/// </summary>
public class AdminMenuItem
{
    public string SystemName { get; set; }
    public string Title { get; set; }
    public string Url { get; set; }
    public string IconClass { get; set; }
    public bool Visible { get; set; }
    public IList<AdminMenuItem> ChildNodes { get; set; } = new List<AdminMenuItem>();
}
