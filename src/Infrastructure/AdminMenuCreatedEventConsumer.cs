/*
 * Adds the plugin's entries to the admin menu when the menu-built event is handled. It stops early
 * when there is no root item, when the current user is a vendor, or when the user has neither the
 * product-edit permission nor the plugin-management permission. Otherwise it finds or creates a
 * company node under the root and adds a plugin node to it. It then re-sorts the company node's
 * children by title. Last, it adds an Enhance link, a Settings link or both, one for each
 * permission the user holds.
 */
using System.Linq;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Security;
using Nop.Web.Framework.Events;
using Nop.Web.Framework.Menu;

namespace MelveVo.Plugin.Misc.AIPictureEnhancer.Infrastructure;

public class AdminMenuCreatedEventConsumer : IConsumer<AdminMenuCreatedEvent>
{
    private readonly ILocalizationService _localizationService;
    private readonly IPermissionService _permissionService;
    private readonly IWorkContext _workContext;

    public AdminMenuCreatedEventConsumer(
        ILocalizationService localizationService,
        IPermissionService permissionService,
        IWorkContext workContext)
    {
        _localizationService = localizationService;
        _permissionService = permissionService;
        _workContext = workContext;
    }

    /// <summary>
    /// Builds a leaf link whose title is looked up under "Admin.Menu." plus the key, so "Enhance"
    /// is resolved as "Admin.Menu.Enhance".
    /// </summary>
    private async Task<AdminMenuItem> BuildItemAsync(string resourceKey, string url, string systemName)
        => new()
        {
            Title = await _localizationService.GetResourceAsync("Admin.Menu." + resourceKey),
            Url = url,
            Visible = true,
            SystemName = systemName,
            IconClass = "fad fa-image"
        };

    public async Task HandleEventAsync(AdminMenuCreatedEvent eventMessage)
    {
        if (eventMessage.RootMenuItem is null)
        {
            return;
        }

        // Vendors loggen wel in op sommige omgevingen, maar mogen deze plugin niet zien.
        if (await _workContext.GetCurrentVendorAsync() is not null)
        {
            return;
        }

        // Zonder toegang verder niets tonen.
        bool canEnhance = await _permissionService.AuthorizeAsync(StandardPermission.Catalog.PRODUCTS_CREATE_EDIT_DELETE);
        // The two results are kept apart because each one later decides its own child link, while
        // either one is enough to show the plugin node.
        bool canConfigure = await _permissionService.AuthorizeAsync(StandardPermission.Configuration.MANAGE_PLUGINS);

        if (!canEnhance && !canConfigure)
        {
            return;
        }

        var rootItem = eventMessage.RootMenuItem;

        // Bedrijfsknoop in het hoofdmenu (aanmaken indien nodig) > AI Picture Enhancer.
        var companyNode = rootItem.ChildNodes.FirstOrDefault(x => x.SystemName == Constants.AIPictureEnhancer.CompanyNodeSystemName);
        // The node is looked up by system name, so an existing node with that name is reused
        // instead of a second one being added. A new node uses its system name as its title
        // because no localized title is looked up for it.
        if (companyNode is null)
        {
            companyNode = new AdminMenuItem
            {
                Visible = true,
                SystemName = Constants.AIPictureEnhancer.CompanyNodeSystemName,
                Title = Constants.AIPictureEnhancer.CompanyNodeSystemName,
                IconClass = "fa-1x brands fa-melvevo"
            };
            rootItem.ChildNodes.Add(companyNode);
        }

        var pluginMenuItem = new AdminMenuItem
        {
            Title = await _localizationService.GetResourceAsync("MelveVo.AIPictureEnhancer.Admin.Menu"),
            Visible = true,
            SystemName = Constants.AIPictureEnhancer.PluginNodeSystemName,
            IconClass = "fa-drawing-pen fa-solid"
        };

        companyNode.ChildNodes.Add(pluginMenuItem);

        // The list is replaced by a sorted copy, so the plugin node takes its alphabetical place
        // among its siblings. The copy holds the same item objects, so links added to
        // pluginMenuItem afterwards still appear in the menu.
        companyNode.ChildNodes = companyNode.ChildNodes
            .OrderBy(p => p.Title)
            .ToList();

        // The links are added only after the plugin node is in the tree; this order works because
        // they go into the node's own ChildNodes list and not the list that was sorted.
        if (canEnhance)
        {
            pluginMenuItem.ChildNodes.Add(await BuildItemAsync("Enhance", "/Admin/AIPictureEnhancer/List", "MelveVo.AIPictureEnhancer.Enhance"));
        }

        if (canConfigure)
        {
            pluginMenuItem.ChildNodes.Add(await BuildItemAsync("Settings", "/Admin/AIPictureEnhancerSettings/Configure", "MelveVo.AIPictureEnhancer.Settings"));
        }
    }
}
