// Stands in for nopCommerce's Nop.Web.Framework.Events.AdminMenuCreatedEvent.
using Nop.Web.Framework.Menu;

namespace Nop.Web.Framework.Events;

/// <summary>
/// Represents an event that occurs after the admin menu is created; consumers add their nodes
/// </summary>
public class AdminMenuCreatedEvent(AdminMenuItem rootMenuItem)
{
    /// <summary>
    /// Gets the root menu item
    /// </summary>
    public AdminMenuItem RootMenuItem { get; } = rootMenuItem;
}
