// Stands in for nopCommerce's admin menu (Nop.Web.Framework.Menu.AdminMenu): the host's nodes, extended through AdminMenuCreatedEvent.
using Nop.Services.Events;
using Nop.Web.Framework.Events;
using Nop.Web.Framework.Menu;

namespace Example.Infrastructure;

/// <summary>
/// Builds the admin menu
/// </summary>
public class AdminMenu(IEventPublisher eventPublisher)
{
    private readonly IEventPublisher _eventPublisher = eventPublisher;

    private static AdminMenuItem Node(string systemName, string title, string url = null, params AdminMenuItem[] childNodes)
    {
        return new AdminMenuItem { SystemName = systemName, Title = title, Url = url, Visible = true, ChildNodes = childNodes.ToList() };
    }

    /// <summary>
    /// Gets the root node with the host's nodes and those that the consumers of AdminMenuCreatedEvent add
    /// </summary>
    public async Task<AdminMenuItem> GetRootNodeAsync()
    {
        var root = Node("Home", "Home", null,
            Node("Dashboard", "Dashboard", "/Admin"),
            Node("Catalog", "Catalog", null, Node("Products", "Products", "/Admin/Product/List")),
            Node("Configuration", "Configuration", null, Node("Local plugins", "Plugins", "/Admin/Plugin/List")));

        await _eventPublisher.PublishAsync(new AdminMenuCreatedEvent(root));

        return root;
    }
}
