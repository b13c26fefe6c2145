// Stands in for nopCommerce's admin ProductController: the product list, the product edit page with its pictures, picture upload and delete.
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Media;
using Nop.Data;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Areas.Admin.Models.Catalog;
using Nop.Web.Framework.Mvc.Filters;

namespace Example.Areas.Admin.Controllers;

/// <summary>
/// A picture of the product edit page
/// </summary>
public record ProductPictureRowModel(Picture Picture, string Url, string ThumbUrl, int DisplayOrder);

/// <summary>
/// The product edit page
/// </summary>
public record ProductEditModel(ProductModel Product, IList<ProductPictureRowModel> Pictures);

/// <summary>
/// Products
/// </summary>
public partial class ProductController(IRepository<Product> productRepository, IRepository<ProductPicture> productPictureRepository,
    IPictureService pictureService, INotificationService notificationService) : BaseAdminController
{
    private readonly IRepository<Product> _productRepository = productRepository;
    private readonly IRepository<ProductPicture> _productPictureRepository = productPictureRepository;
    private readonly IPictureService _pictureService = pictureService;
    private readonly INotificationService _notificationService = notificationService;

    /// <summary>
    /// Generated at compile time. It matches runs of characters that are not lowercase ASCII
    /// letters or digits, so it only yields a slug when applied to text already lowercased.
    /// </summary>
    [GeneratedRegex("[^a-z0-9]+")]
    private static partial Regex SeoNameRegex();

    private IActionResult RedirectToProduct(int productId)
    {
        // A product id of zero or less means the action was not tied to a product, so the user
        // goes back to the list instead of an edit page.
        return productId > 0 ? RedirectToAction(nameof(Edit), new { id = productId }) : RedirectToAction(nameof(List));
    }

    public IActionResult Index()
    {
        return RedirectToAction(nameof(List));
    }

    [CheckPermission(StandardPermission.Catalog.PRODUCTS_CREATE_EDIT_DELETE)]
    public IActionResult List()
    {
        // Soft-deleted products are left out, and ordering by Id keeps the list stable between
        // requests.
        return View(_productRepository.Table.Where(p => !p.Deleted).OrderBy(p => p.Id).ToList());
    }

    [CheckPermission(StandardPermission.Catalog.PRODUCTS_CREATE_EDIT_DELETE)]
    public async Task<IActionResult> Edit(int id)
    {
        var product = await _productRepository.GetByIdAsync(id);
        // A missing or soft-deleted product sends the user back to the list instead of showing an
        // error.
        if (product is null || product.Deleted)
            return RedirectToAction(nameof(List));

        var pictures = new List<ProductPictureRowModel>();
        // ToList reads all link rows first, in display order, so the awaited picture calls below
        // work on that fixed list.
        foreach (var productPicture in _productPictureRepository.Table.Where(pp => pp.ProductId == id).OrderBy(pp => pp.DisplayOrder).ToList())
        {
            var picture = await _pictureService.GetPictureByIdAsync(productPicture.PictureId);
            // A link whose picture no longer exists is skipped, so the page still renders the
            // remaining pictures.
            if (picture is null)
                continue;

            var (url, _) = await _pictureService.GetPictureUrlAsync(picture);
            // The second call asks for a 200-pixel thumbnail of the same picture. The tuple's
            // second item is discarded in both calls.
            var (thumbUrl, _) = await _pictureService.GetPictureUrlAsync(picture, 200);
            pictures.Add(new ProductPictureRowModel(picture, url, thumbUrl, productPicture.DisplayOrder));
        }

        return View(new ProductEditModel(new ProductModel { Id = product.Id, Name = product.Name, Sku = product.Sku }, pictures));
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Catalog.PRODUCTS_CREATE_EDIT_DELETE)]
    public async Task<IActionResult> UploadPicture(IFormFile file, int productId)
    {
        if (file is null || file.Length == 0)
        {
            _notificationService.ErrorNotification("Choose a picture file to upload.");
            return RedirectToProduct(productId);
        }

        var mimeType = file.ContentType;
        // The browser's content type is kept only when it starts with image/. Otherwise the type
        // is looked up from the file name's extension, so photo.png sent as
        // application/octet-stream becomes image/png. An unknown extension keeps the original
        // type, which the next check rejects.
        if (string.IsNullOrEmpty(mimeType) || !mimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
            mimeType = new FileExtensionContentTypeProvider().TryGetContentType(file.FileName, out var byExtension) ? byExtension : mimeType;
        if (string.IsNullOrEmpty(mimeType) || !mimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
        {
            _notificationService.ErrorNotification("The uploaded file is not a picture.");
            return RedirectToProduct(productId);
        }

        // The whole upload is buffered in memory so that its bytes can be handed to the picture
        // service as one array.
        using var stream = new MemoryStream();
        await file.CopyToAsync(stream);
        // The file name loses its extension, is lowercased, and has each run of other characters
        // replaced by a dash, then edge dashes trimmed. For example, Oak Table (1).JPG gives oak
        // table (1), then oak-table-1-, then oak-table-1.
        var seoFilename = SeoNameRegex().Replace(Path.GetFileNameWithoutExtension(file.FileName).ToLowerInvariant(), "-").Trim('-');
        var picture = await _pictureService.InsertPictureAsync(stream.ToArray(), mimeType.ToLowerInvariant(), seoFilename);

        // The picture is stored even when productId is zero or names no product. In that case only
        // the product link is skipped, leaving a picture with no product.
        if (productId > 0 && await _productRepository.GetByIdAsync(productId) is not null)
        {
            // The new picture goes last. With existing orders 1 and 3 it gets 4, and with no
            // pictures yet DefaultIfEmpty(0) makes it 1.
            var displayOrder = _productPictureRepository.Table.Where(pp => pp.ProductId == productId).Select(pp => pp.DisplayOrder).DefaultIfEmpty(0).Max() + 1;
            await _productPictureRepository.InsertAsync(new ProductPicture { ProductId = productId, PictureId = picture.Id, DisplayOrder = displayOrder });
        }

        _notificationService.SuccessNotification($"Picture #{picture.Id} has been uploaded.");

        return RedirectToProduct(productId);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Catalog.PRODUCTS_CREATE_EDIT_DELETE)]
    public async Task<IActionResult> DeletePicture(int pictureId, int productId)
    {
        var picture = await _pictureService.GetPictureByIdAsync(pictureId);
        // An unknown picture id changes nothing and shows no message, and the user is still
        // redirected.
        if (picture is not null)
        {
            // Product links are removed before the picture itself, so no link row is left pointing
            // at a deleted picture.
            await _productPictureRepository.DeleteAsync(pp => pp.PictureId == pictureId);
            await _pictureService.DeletePictureAsync(picture);
            _notificationService.SuccessNotification($"Picture #{pictureId} has been deleted.");
        }

        return RedirectToProduct(productId);
    }
}
