/*
 * Serves the plugin's admin pages for reviewing product pictures and running AI enhancement on
 * them. Every action sits behind the base controller's vendor filter and the product
 * create/edit/delete permission. List and SelectedProducts both render the same list view through
 * RenderListAsync, which loads settings, fills the search model and adds any licence notice. The
 * page then calls PictureList and PictureIds for JSON, Image for picture bytes, and Enhance,
 * Approve, Reject or Restore per picture. Those four go through RunPictureActionAsync, so each
 * answers with the same JSON shape whether the service succeeds, is cancelled or throws.
 */
using MelveVo.Plugin.Misc.AIPictureEnhancer.Domain;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Factories;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Helpers;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Logger;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Models;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Web.Framework.Mvc.Filters;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Nop.Core;

namespace MelveVo.Plugin.Misc.AIPictureEnhancer.Controllers;

public class AIPictureEnhancerController : AIPictureEnhancerBaseController
{
    private readonly AIPictureEnhancerModelFactory _modelFactory;
    private readonly EnhanceService _enhanceService;
    private readonly ZENDATRALogger _zendatraLogger;

    public AIPictureEnhancerController(
        AIPictureEnhancerModelFactory modelFactory,
        EnhanceService enhanceService,
        ZENDATRALogger zendatraLogger,
        ILocalizationService localizationService,
        INotificationService notificationService,
        IWorkContext workContext,
        TestDataPlugin vsn)
        : base(localizationService, notificationService, workContext, vsn)
    {
        _modelFactory = modelFactory;
        _enhanceService = enhanceService;
        _zendatraLogger = zendatraLogger;
    }

    [CheckPermission(StandardPermission.Catalog.PRODUCTS_CREATE_EDIT_DELETE)]
    public async Task<IActionResult> List(string? productIds)
    {
        return await RenderListAsync(new PictureSearchModel { ProductIds = productIds });
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Catalog.PRODUCTS_CREATE_EDIT_DELETE)]
    public async Task<IActionResult> SelectedProducts(string? selectedIds)
    {
        // An empty or unparsable selection sends the user back to the admin product list instead
        // of showing an empty enhancer page. Otherwise the parsed ids are rejoined with commas and
        // AutoStart is set on the model given to the view.
        var ids = AIPictureEnhancerModelFactory.ParseIds(selectedIds);
        if (ids.Count == 0)
        {
            return RedirectToAction("Index", "Product", new
            {
                area = "Admin"
            });
        }

        return await RenderListAsync(new PictureSearchModel
        {
            ProductIds = string.Join(",", ids),
            AutoStart = true
        });
    }

    /// <summary>
    /// Settings are loaded first because the factory receives them when preparing the model. The
    /// licence notice is queued before the view result is returned.
    /// </summary>
    private async Task<IActionResult> RenderListAsync(PictureSearchModel searchModel)
    {
        var settings = await _enhanceService.LoadSettingsAsync();
        await _modelFactory.PreparePictureSearchModelAsync(searchModel, settings, "MelveVo.Plugin.Misc.AIPictureEnhancer.picture.field.productname");
        await NotifyAboutLicenceAsync();
        return View(GetViewName("List"), searchModel);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Catalog.PRODUCTS_CREATE_EDIT_DELETE)]
    public async Task<IActionResult> PictureList(PictureSearchModel searchModel)
    {
        var model = await _modelFactory.PreparePictureListModelAsync(searchModel);
        return Json(model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Catalog.PRODUCTS_CREATE_EDIT_DELETE)]
    public async Task<IActionResult> PictureIds(PictureSearchModel searchModel)
    {
        var ids = await _modelFactory.GetPictureIdsAsync(searchModel);
        return Json(new { ids });
    }

    [CheckPermission(StandardPermission.Catalog.PRODUCTS_CREATE_EDIT_DELETE)]
    public async Task<IActionResult> Image(int pictureId, bool preview)
    {
        var result = await _enhanceService.GetImageAsync(pictureId, preview);
        // A missing picture and a format that ImageFormatDetector does not accept both yield 404.
        // As a result, bytes are only served for processable formats, with a MIME type derived
        // from that format.
        if (!result.HasValue || !ImageFormatDetector.IsProcessable(result.Value.Format))
        {
            return NotFound();
        }

        // no-store keeps the browser from caching the bytes, so a reload fetches the current
        // image. nosniff and the restrictive Content-Security-Policy keep the response from being
        // treated as anything but the declared type, and block scripts and external loads if it is
        // opened directly.
        Response.Headers.CacheControl = "no-store";
        Response.Headers["X-Content-Type-Options"] = "nosniff";
        Response.Headers["Content-Security-Policy"] = "default-src 'none'; img-src data:; style-src 'unsafe-inline'";
        return File(result.Value.Bytes, ImageFormatDetector.GetMimeType(result.Value.Format));
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Catalog.PRODUCTS_CREATE_EDIT_DELETE)]
    public async Task<IActionResult> Enhance(int pictureId)
    {
        // Passing HttpContext.RequestAborted lets an aborted request cancel preview creation,
        // which then lands in the OperationCanceledException branch of RunPictureActionAsync.
        return await RunPictureActionAsync(pictureId, nameof(Enhance),
            () => _enhanceService.CreatePreviewAsync(pictureId, HttpContext.RequestAborted));
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Catalog.PRODUCTS_CREATE_EDIT_DELETE)]
    public async Task<IActionResult> Approve(int pictureId)
    {
        return await RunPictureActionAsync(pictureId, nameof(Approve),
            () => _enhanceService.ApproveAsync(pictureId));
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Catalog.PRODUCTS_CREATE_EDIT_DELETE)]
    public async Task<IActionResult> Reject(int pictureId)
    {
        return await RunPictureActionAsync(pictureId, nameof(Reject),
            () => _enhanceService.RejectAsync(pictureId));
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Catalog.PRODUCTS_CREATE_EDIT_DELETE)]
    public async Task<IActionResult> Restore(int pictureId)
    {
        return await RunPictureActionAsync(pictureId, nameof(Restore),
            () => _enhanceService.RestoreAsync(pictureId));
    }

    private async Task<IActionResult> RunPictureActionAsync(int pictureId, string action, Func<Task<EnhanceResult>> run)
    {
        try
        {
            var result = await run();
            return EnhanceResultJson(result);
        }
        catch (OperationCanceledException)
        {
            var result = new EnhanceResult { Message = string.Format("#{0}: {1}", pictureId, await T("picture.action.canceled")) };
            return EnhanceResultJson(result);
        }
        catch (Exception ex)
        {
            await _zendatraLogger.LogMessageAsync(LogRedactor.Redact($"Picture {action} failed #{pictureId}: {ex}"));
            var result = new EnhanceResult { Message = $"#{pictureId}: {LogRedactor.Redact(ex.Message)}" };
            return EnhanceResultJson(result);
        }
    }

    /// <summary>
    /// The anonymous object defines the camelCase JSON property names returned by all four picture
    /// actions, so renaming a member here changes what every caller receives.
    /// </summary>
    private JsonResult EnhanceResultJson(EnhanceResult result)
    {
        return Json(new
        {
            success = result.Success,
            skipped = result.Skipped,
            message = result.Message,
            width = result.Width,
            height = result.Height,
            originalBytes = result.OriginalBytes,
            previewBytes = result.PreviewBytes
        });
    }
}
