/*
 * Renders the picture-finder box on the admin product edit page. After the zone, product, vendor
 * and permission checks pass, it loads the plugin settings from EnhanceService. The model factory
 * then builds a picture search model for the product id with those settings and a box identifier.
 * A per-customer flag is put in ViewBag, and the create view is rendered with that model. Any
 * exception is logged and turned into empty content, so the product page still loads.
 */
using Nop.Core;
using Nop.Core.Domain.Security;
using Nop.Services.Common;
using Nop.Services.Localization;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Models.Catalog;
using Nop.Web.Framework.Components;
using Nop.Web.Framework.Infrastructure;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Factories;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Logger;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Models;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Services;
using Microsoft.AspNetCore.Mvc;

namespace MelveVo.Plugin.Misc.AIPictureEnhancer.Components
{
    /// <summary>
    /// Represents the view component for Picture Enhancer
    /// </summary>
    public class AIPictureEnhancerProductViewComponent : NopViewComponent
    {
        #region Fields

        private readonly AIPictureEnhancerModelFactory _modelFactory;
        private readonly EnhanceService _enhanceService;
        private readonly ZENDATRALogger _zendatraLogger;
        private readonly IGenericAttributeService _genericAttributeService;
        private readonly IPermissionService _permissionService;
        private readonly IWorkContext _workContext;

        #endregion

        #region Ctor

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="modelFactory">Model factory</param>
        public AIPictureEnhancerProductViewComponent(AIPictureEnhancerModelFactory modelFactory,
            EnhanceService enhanceService,
            ZENDATRALogger zendatraLogger,
            IGenericAttributeService genericAttributeService,
            IPermissionService permissionService,
            IWorkContext workContext)
        {
            _modelFactory = modelFactory;
            _enhanceService = enhanceService;
            _zendatraLogger = zendatraLogger;
            _genericAttributeService = genericAttributeService;
            _permissionService = permissionService;
            _workContext = workContext;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Invoke view component
        /// </summary>
        public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData)
        {
            // Every step, including the guard checks, sits inside the try, so any failure ends in
            // the same logged, empty result.
            try
            {
                if (!string.Equals(widgetZone, AdminWidgetZones.ProductDetailsBlock, StringComparison.InvariantCultureIgnoreCase))
                    return Content(string.Empty);

                // Only an existing product with a positive id gets the box. A new, unsaved
                // product, or data that is not a ProductModel, renders nothing.
                if (additionalData is not ProductModel productModel || productModel.Id <= 0)
                    return Content(string.Empty);

                // Users acting as a vendor are excluded, as on the product list.
                if (await _workContext.GetCurrentVendorAsync() != null)
                    return Content(string.Empty);

                if (!await _permissionService.AuthorizeAsync(StandardPermission.Catalog.PRODUCTS_CREATE_EDIT_DELETE))
                    return Content(string.Empty);

                // Settings are loaded first because the factory takes them as an input when it
                // prepares the model.
                var settings = await _enhanceService.LoadSettingsAsync();

                //prepare model
                var model = await _modelFactory.PreparePictureSearchModelAsync(new PictureSearchModel
                {
                    ProductId = productModel.Id
                }, settings, "ai-picture-enhancer-picture-finder-box");

                // The boolean stored for the current customer under HideProductCardAttribute
                // reaches the view as HasPageBackground.
                ViewBag.HasPageBackground = await _genericAttributeService.GetAttributeAsync<bool>(await _workContext.GetCurrentCustomerAsync(), AIPictureEnhancerDefaults.HideProductCardAttribute);

                return await base.ViewAsync("~/Plugins/MelveVo.Misc.AIPictureEnhancer/Views/Product/Create.cshtml", model);
            }
            catch (Exception exc)
            {
                // Only the exception message is logged, not the stack trace or inner exception.
                await _zendatraLogger.LogMessageAsync("AIPictureEnhancerProductViewComponent.InvokeAsync; Error" + exc.Message);
                return Content(string.Empty);
            }
        }

        #endregion
    }
}
