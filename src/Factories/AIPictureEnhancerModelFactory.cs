/*
 * Builds the admin view models for a picture-enhancement plugin: the search panel, the paged
 * picture grid, the configuration page and the id list a run should process. A picture's status is
 * not read from the database but from the files PictureFileStore reports: a preview means waiting
 * for approval, a backup means enhanced, neither means not enhanced. FilterByStatus composes one
 * picture query from kind, product, text and optional status filters. When the preview or backup
 * id list is too large to embed in that query, GetFileCoupledPictureIdsAsync applies the status in
 * memory instead. Grid rows then combine header data, product links, file sizes and localized
 * texts.
 */
using MelveVo.Plugin.Misc.AIPictureEnhancer.Api;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Api.Claid;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Api.Topaz;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Constants;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Domain;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Helpers;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Infrastructure;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Models;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Services;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Media;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Media;
using Nop.Web.Framework.Models.Extensions;

namespace MelveVo.Plugin.Misc.AIPictureEnhancer.Factories;

public class AIPictureEnhancerModelFactory
{
    private readonly ApiKeyProtector _apiKeyProtector;
    private readonly IDateTimeHelper _dateTimeHelper;
    private readonly IGenericAttributeService _genericAttributeService;
    private readonly ILocalizationService _localizationService;
    private readonly IPictureService _pictureService;
    private readonly IRepository<Picture> _pictureRepository;
    private readonly IRepository<Product> _productRepository;
    private readonly IRepository<ProductPicture> _productPictureRepository;
    private readonly IWorkContext _workContext;
    /// <summary>
    /// Source of the preview and backup files keyed by picture id; their presence alone decides
    /// each picture's status here.
    /// </summary>
    private readonly PictureFileStore _fileStore;
    private readonly PictureHeaderReader _headerReader;
    private readonly ProviderFactory _providerFactory;
    private readonly TestDataPlugin _licenseService;

    public AIPictureEnhancerModelFactory(
        ApiKeyProtector apiKeyProtector,
        IDateTimeHelper dateTimeHelper,
        IGenericAttributeService genericAttributeService,
        ILocalizationService localizationService,
        IPictureService pictureService,
        IRepository<Picture> pictureRepository,
        IRepository<Product> productRepository,
        IRepository<ProductPicture> productPictureRepository,
        IWorkContext workContext,
        PictureFileStore fileStore,
        PictureHeaderReader headerReader,
        ProviderFactory providerFactory,
        TestDataPlugin licenseService)
    {
        _apiKeyProtector = apiKeyProtector;
        _dateTimeHelper = dateTimeHelper;
        _genericAttributeService = genericAttributeService;
        _localizationService = localizationService;
        _pictureService = pictureService;
        _pictureRepository = pictureRepository;
        _productRepository = productRepository;
        _productPictureRepository = productPictureRepository;
        _workContext = workContext;
        _fileStore = fileStore;
        _headerReader = headerReader;
        _providerFactory = providerFactory;
        _licenseService = licenseService;
    }

    /// <summary>
    /// Placeholders are filled with string.Format only when arguments are passed, so resources used
    /// without arguments are returned unchanged even if they contain braces.
    /// </summary>
    private async Task<string> GetResourceSafeAsync(string key, params object[] args)
    {
        var value = await _localizationService.GetResourceAsync(R.Main + key);

        return args.Length == 0 ? value : string.Format(value, args);
    }

    private async Task<string> GetLocalizedEnumSafeAsync<TEnum>(TEnum value)
        where TEnum : struct, Enum =>
        await _localizationService.GetLocalizedEnumAsync(value);

    /// <summary>
    /// Null becomes an empty list. Entries are trimmed, and NumberStyles.None rejects signs, so "
    /// 5, 3,abc,-2,5,0" yields [5, 3]: "abc" and "-2" fail to parse and become 0, zeros are
    /// dropped, and the duplicate 5 is removed. Take runs after Distinct, so the cap of 10000
    /// counts unique ids in first-seen order.
    /// </summary>
    public static IList<int> ParseIds(string value)
    {
        return (value ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(item => int.TryParse(item, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var id) ? id : 0)
            .Where(id => id > 0)
            .Distinct()
            .Take(10000)
            .ToList();
    }

    public virtual async Task<PictureSearchModel> PreparePictureSearchModelAsync(PictureSearchModel searchModel, AIPictureEnhancerSettings settings, string gridName)
    {
        ArgumentNullException.ThrowIfNull(searchModel);

        searchModel.GridName = gridName;
        // Both drop-downs mark the entry whose numeric id equals the model's current filter as
        // selected.
        searchModel.AvailablePictureKinds = await PrepareEnumSelectListAsync<PictureKind>(searchModel.PictureKindId);
        searchModel.AvailableStatuses = await PrepareEnumSelectListAsync<EnhanceStatus>(searchModel.StatusId);
        searchModel.SelectedProductCount = ParseIds(searchModel.ProductIds!).Count;
        // Keeps the concurrency shown to the admin in 1..5, e.g. a stored 8 is shown as 5 and 0 as
        // 1.
        searchModel.ParallelPictures = Math.Clamp(settings.ParallelPictures, 1, 5);
        searchModel.ProviderName = await GetLocalizedEnumSafeAsync(settings.Provider);
        var licenseStatus = await _licenseService.GetLicenseStatusAsync();
        // Both an ordinary and a trial expiry count as expired for the view.
        searchModel.LicenseExpired = licenseStatus == LicenseStatus.Expired || licenseStatus == LicenseStatus.TrialExpired;
        // An empty string means ready: when enabled it is the provider factory's message or empty
        // if that is null; when disabled it is the plugin-disabled text regardless of the
        // provider.
        searchModel.ReadinessError = settings.Enabled ? _providerFactory.GetReadinessError(settings) ?? string.Empty : (await GetResourceSafeAsync(PictureLocaleKeys.PluginDisabled));

        // Hidden only on the general page with no product or selection, and only if the customer
        // attribute is true; because of &&, the attribute is fetched only when the first two
        // checks pass.
        searchModel.HideSearchBlock = searchModel.ProductId == 0
            && searchModel.SelectedProductCount == 0
            && await _genericAttributeService.GetAttributeAsync<bool>(await _workContext.GetCurrentCustomerAsync(), AIPictureEnhancerDefaults.HideSearchBlockAttribute);
        if (searchModel.ProductId > 0)
        {
            // The product-scoped grid sets its page size with 50 and its own locale key; the
            // general grid uses the defaults.
            searchModel.SetGridPageSize(50, PictureLocaleKeys.ProductPageSize);
        }
        else
        {
            searchModel.SetGridPageSize();
        }

        return searchModel;
    }

    public virtual async Task<PictureListModel> PreparePictureListModelAsync(PictureSearchModel searchModel)
    {
        ArgumentNullException.ThrowIfNull(searchModel);
        // Clamped before the paging below, so a zero or oversized length and a negative start
        // cannot reach the query.
        searchModel.Length = Math.Clamp(searchModel.Length, 1, AIPictureEnhancerDefaults.MaxGridPageSize);
        searchModel.Start = Math.Max(searchModel.Start, 0);
        // Both file lists are read once and reused for filtering and for the per-row lookups, so a
        // row's status matches the filter that selected it within this request.
        var previews = _fileStore.GetPreviews();
        var backups = _fileStore.GetBackups();
        var previewIds = previews.Keys.ToList();
        var backupIds = backups.Keys.ToList();

        IPagedList<Picture> pictures;
        if (NeedsFileCoupling(searchModel, previewIds, backupIds))
        {
            var ids = await GetFileCoupledPictureIdsAsync(searchModel, previewIds, backupIds);
            // In-memory paging: Page 3 with PageSize 20 skips 40 ids and takes 20.
            var page = ids.Skip((searchModel.Page - 1) * searchModel.PageSize).Take(searchModel.PageSize).ToList();
            var loaded = (await _pictureRepository.GetByIdsAsync(page)).ToDictionary(picture => picture.Id);
            // Rows are rebuilt in the order of page via the dictionary, ids with no loaded picture
            // are dropped, and the total count still comes from the full id list.
            pictures = new PagedList<Picture>(page.Where(loaded.ContainsKey).Select(id => loaded[id]).ToList(),
                    searchModel.Page - 1,
                    searchModel.PageSize,
                    ids.Count);
        }
        else
        {
            // Without file coupling, filtering, ordering and paging all run in the database.
            pictures = await FilterByStatus(searchModel, previewIds, backupIds, true)
                .ToPagedListAsync(searchModel.Page - 1, searchModel.PageSize);
        }

        var pictureIds = pictures.Select(picture => picture.Id).ToList();

        // Loads links only for this page's pictures, skips deleted products and orders by product
        // id, so the first entry of each group below is the lowest product id.
        var products = await _productPictureRepository.Table
            .Join(_productRepository.Table,
                productPicture => productPicture.ProductId,
                product => product.Id,
                (productPicture, product) => new { productPicture, product })
            .Where(item => !item.product.Deleted && pictureIds.Contains(item.productPicture.PictureId))
            .OrderBy(item => item.product.Id)
            .Select(item => new { PictureId = item.productPicture.PictureId, ProductId = item.product.Id, item.product.Name })
            .ToListAsync();
        var productGroups = products
            .GroupBy(item => item.PictureId)
            .ToDictionary(group => group.Key, group => group.ToList());

        // Fetched once, outside the per-row lambda, instead of once per row.
        var waitingText = await GetLocalizedEnumSafeAsync(EnhanceStatus.WaitingForApproval);
        var otherText = await GetResourceSafeAsync(PictureLocaleKeys.Other);

        return await new PictureListModel().PrepareToGridAsync(searchModel, pictures, () =>
            {
                return pictures.SelectAwait(async picture =>
                {
                    var header = await _headerReader.GetAsync(picture);
                    var length = header.Length;
                    previews.TryGetValue(picture.Id, out var preview);
                    backups.TryGetValue(picture.Id, out var backup);
                    productGroups.TryGetValue(picture.Id, out var linkedProducts);
                    var product = linkedProducts?.FirstOrDefault();
                    // Counts the linked products beyond the one shown; one link gives 0 and none
                    // gives 0 as well.
                    var moreProductsCount = Math.Max(0, (linkedProducts?.Count ?? 0) - 1);
                    // A preview outranks a backup: a picture with both is WaitingForApproval, and
                    // the block below adds the backup date to its text.
                    var statusId = preview != null
                        ? EnhanceStatus.WaitingForApproval
                        : backup != null ? EnhanceStatus.Enhanced : EnhanceStatus.NotEnhanced;
                    var statusText = statusId switch
                    {
                        EnhanceStatus.WaitingForApproval => waitingText,
                        EnhanceStatus.Enhanced => await GetResourceSafeAsync(PictureLocaleKeys.LastTimeDate, await GetIsoStringAsync(backup!.CreatedOnUtc)),
                        _ => string.Empty
                    };

                    if (statusId == EnhanceStatus.WaitingForApproval && backup != null)
                    {
                        statusText = $"{statusText}, {await GetResourceSafeAsync(PictureLocaleKeys.LastTimeDate, await GetIsoStringAsync(backup.CreatedOnUtc))}";
                    }

                    string thumbUrl;
                    // A thumbnail that cannot be resolved leaves an empty URL, so one bad picture
                    // does not fail the whole grid.
                    try
                    {
                        (thumbUrl, var _) = await _pictureService.GetPictureUrlAsync(picture, 100,
                            showDefaultPicture: true);
                    }
                    catch (Exception)
                    {
                        thumbUrl = string.Empty;
                    }

                    return new PictureRowModel
                    {
                        Id = picture.Id,
                        ThumbUrl = thumbUrl,
                        Version = length.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        ProductId = product?.ProductId ?? 0,
                        ProductName = product?.Name ?? otherText,
                        MoreProductsText = moreProductsCount > 0 ? await GetResourceSafeAsync(PictureLocaleKeys.MoreProducts, moreProductsCount) : string.Empty,
                        SizeText = header.Width > 0 ? $"{header.Width} x {header.Height}" : PictureLocaleKeys.Unknown,
                        FileSizeText = FormatFileSize(length),
                        FormatText = FormatPictureFormat(header.Format, picture.MimeType),
                        IsSupported = ImageFormatDetector.IsProcessable(header.Format) && !header.IsAnimated,
                        StatusId = (int)statusId,
                        StatusText = statusText,
                        HasPreview = preview != null,
                        HasBackup = backup != null,
                        PreviewFileSizeText = preview != null ? FormatFileSize(preview.Length) : string.Empty
                    };
                });
            });
    }

    /// <summary>
    /// Uses the same filters and order as the grid but no paging, and caps the result at
    /// MaxPicturesPerRun, so a run takes the first ids the grid would list.
    /// </summary>
    public virtual async Task<IList<int>> GetPictureIdsAsync(PictureSearchModel searchModel)
    {
        var previewIds = _fileStore.GetPreviews().Keys.ToList();
        var backupIds = _fileStore.GetBackups().Keys.ToList();
        if (NeedsFileCoupling(searchModel, previewIds, backupIds))
        {
            var ids = await GetFileCoupledPictureIdsAsync(searchModel, previewIds, backupIds);

            return ids.Take(AIPictureEnhancerDefaults.MaxPicturesPerRun).ToList();
        }

        return await FilterByStatus(searchModel, previewIds, backupIds, true).Select(picture => picture.Id).Take(AIPictureEnhancerDefaults.MaxPicturesPerRun).ToListAsync();
    }

    /// <summary>
    /// The database query runs without the status filter; the status is applied in memory against
    /// hash sets of the file ids, keeping the query's order.
    /// </summary>
    private async Task<IList<int>> GetFileCoupledPictureIdsAsync(PictureSearchModel searchModel, ICollection<int> previewIds, ICollection<int> backupIds)
    {
        var status = (EnhanceStatus)searchModel.StatusId;
        var previewSet = previewIds.ToHashSet();
        var backupSet = backupIds.ToHashSet();
        var ids = await FilterByStatus(searchModel, previewIds, backupIds, false).Select(picture => picture.Id).ToListAsync();

        return ids.Where(id => SatisfiesFileStatus(id, status, previewSet, backupSet)).ToList();
    }

    /// <summary>
    /// Coupling is needed only when the id list the status filter would embed exceeds
    /// MaxIdsInQuery. NotEnhanced embeds both lists, so their sum counts: with 300 previews and 900
    /// backups, WaitingForApproval checks 300, Enhanced 900 and NotEnhanced 1200. Any other status
    /// never needs it.
    /// </summary>
    private static bool NeedsFileCoupling(PictureSearchModel searchModel, ICollection<int> previewIds, ICollection<int> backupIds)
    {
        var status = (EnhanceStatus)searchModel.StatusId;

        return status switch
        {
            EnhanceStatus.WaitingForApproval => previewIds.Count > AIPictureEnhancerDefaults.MaxIdsInQuery,
            EnhanceStatus.Enhanced => backupIds.Count > AIPictureEnhancerDefaults.MaxIdsInQuery,
            EnhanceStatus.NotEnhanced => previewIds.Count + backupIds.Count > AIPictureEnhancerDefaults.MaxIdsInQuery,
            _ => false
        };
    }

    /// <summary>
    /// Mirrors the status branches of FilterByStatus in memory; any other status lets every id
    /// through.
    /// </summary>
    private static bool SatisfiesFileStatus(int id, EnhanceStatus status, ISet<int> previewSet, ISet<int> backupSet)
    {
        return status switch
        {
            EnhanceStatus.WaitingForApproval => previewSet.Contains(id),
            EnhanceStatus.Enhanced => backupSet.Contains(id),
            EnhanceStatus.NotEnhanced => !previewSet.Contains(id) && !backupSet.Contains(id),
            _ => true
        };
    }

    private IQueryable<Picture> FilterByStatus(
        PictureSearchModel searchModel,
        ICollection<int> previewIds,
        ICollection<int> backupIds,
        bool filterByStatus)
    {
        // Only pictures with a null or empty virtual path are listed.
        var query = _pictureRepository.Table
            .Where(picture => picture.VirtualPath == null || picture.VirtualPath == string.Empty);
        // Subquery of pictures linked to at least one undeleted product; Other means no such link,
        // and any other kind id applies no kind filter.
        var productPictureIds = from productPicture in _productPictureRepository.Table
            join product in _productRepository.Table on productPicture.ProductId equals product.Id
            where !product.Deleted
            select productPicture.PictureId;

        query = searchModel.PictureKindId switch
        {
            (int)PictureKind.Product => query.Where(picture => productPictureIds.Contains(picture.Id)),
            (int)PictureKind.Other => query.Where(picture => !productPictureIds.Contains(picture.Id)),
            _ => query
        };

        // When the picture belongs to the product being edited, the admin edits only its own gallery.
        if (searchModel.ProductId > 0)
        {
            var productId = searchModel.ProductId;

            query = query.Where(picture => _productPictureRepository.Table
                .Any(productPicture => productPicture.ProductId == productId && productPicture.PictureId == picture.Id));
        }

        // A comma-separated product scope is pushed to the database instead of being paged in memory.
        var productIds = ParseIds(searchModel.ProductIds!);
        if (productIds.Any())
        {
            query = query.Where(picture => _productPictureRepository.Table.Any(productPicture => productIds.Contains(productPicture.ProductId) && productPicture.PictureId == picture.Id));
        }

        // Text matches a product name by substring or a SKU exactly, so only product-linked
        // pictures can match and Other pictures drop out of any text search.
        var text = searchModel.SearchText?.Trim();
        if (!string.IsNullOrEmpty(text))
        {
            var matching = from productPicture in _productPictureRepository.Table
                join product in _productRepository.Table on productPicture.ProductId equals product.Id
                where !product.Deleted && (product.Name.Contains(text) || product.Sku == text)
                select productPicture.PictureId;

            query = query.Where(picture => matching.Contains(picture.Id));
        }

        // With filterByStatus false the model's status is replaced by 0 here;
        // GetFileCoupledPictureIdsAsync passes false and applies the status itself through
        // SatisfiesFileStatus.
        query = (EnhanceStatus)(filterByStatus ? searchModel.StatusId : 0) switch
        {
            EnhanceStatus.WaitingForApproval => query.Where(picture => previewIds.Contains(picture.Id)),
            EnhanceStatus.Enhanced => query.Where(picture => backupIds.Contains(picture.Id)),
            EnhanceStatus.NotEnhanced => query.Where(picture => !previewIds.Contains(picture.Id) && !backupIds.Contains(picture.Id)),
            _ => query
        };

        if (searchModel.ProductId > 0)
        {
            var productId = searchModel.ProductId;

            // On a product page pictures follow that product's gallery display order, with id as
            // tie-breaker so paging stays stable; otherwise the newest ids come first.
            return query
                .OrderBy(picture => _productPictureRepository.Table
                    .Where(productPicture => productPicture.ProductId == productId && productPicture.PictureId == picture.Id)
                    .Select(productPicture => productPicture.DisplayOrder)
                    .FirstOrDefault())
                .ThenBy(picture => picture.Id);
        }

        return query.OrderByDescending(picture => picture.Id);
    }

    /// <summary>
    /// Examples: 0 or negative gives "0 B", 512 gives "512 B", 1300 gives "1 kB", 1048575 gives
    /// "1024 kB" because F0 rounds 1023.999, and 1572864 gives "1.5 MB".
    /// </summary>
    private static string FormatFileSize(long bytes)
    {
        if (bytes <= 0)
        {
            return "0 B";
        }

        if (bytes < 1024)
        {
            return bytes.ToString(System.Globalization.CultureInfo.InvariantCulture) + " B";
        }

        return bytes < 1048576
            ? (bytes / 1024.0).ToString("F0", System.Globalization.CultureInfo.InvariantCulture) + " kB"
            : (bytes / 1024.0 / 1024.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " MB";
    }

    /// <summary>
    /// A detected format wins over the stored MIME type and is shown as its enum name in upper
    /// case; with neither, "?" is returned.
    /// </summary>
    private static string FormatPictureFormat(ImageFormat format, string? mimeType)
    {
        if (format != ImageFormat.Unknown)
        {
            return format.ToString().ToUpperInvariant();
        }

        return string.IsNullOrEmpty(mimeType)
            ? "?"
            : mimeType;
    }

    /// <summary>
    /// Each item's value is the enum's numeric id as invariant text, listed in Enum.GetValues
    /// order, and is selected when that id equals selected.
    /// </summary>
    private async Task<IList<SelectListItem>> PrepareEnumSelectListAsync<TEnum>(int selected)
        where TEnum : struct, Enum
    {
        var result = new List<SelectListItem>();
        foreach (var value in Enum.GetValues<TEnum>())
        {
            var id = Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture);
            result.Add(new SelectListItem(await GetLocalizedEnumSafeAsync(value), id.ToString(System.Globalization.CultureInfo.InvariantCulture), id == selected));
        }

        return result;
    }

    public virtual async Task<ConfigurationModel> PrepareConfigurationModelAsync(AIPictureEnhancerSettings settings)
    {
        // The model receives only a key state from each encrypted API setting, not the stored
        // value.
        var model = new ConfigurationModel
        {
            Enabled = settings.Enabled,
            ProviderId = (int)settings.Provider,
            JpegQuality = settings.JpegQuality,
            WebpQuality = settings.WebpQuality,
            ParallelPictures = settings.ParallelPictures,
            TimeoutSeconds = settings.TimeoutSeconds,
            MaxMegapixels = settings.MaxMegapixels,
            CloudflareAccountId = settings.CloudflareAccountId,
            CloudflareTokenState = _apiKeyProtector.GetKeyState(settings.CloudflareApiTokenEncrypted),
            CloudflareEnhanceDetails = settings.CloudflareEnhanceDetails,
            ClaidKeyState = _apiKeyProtector.GetKeyState(settings.ClaidApiKeyEncrypted),
            ClaidDecompress = string.IsNullOrEmpty(settings.ClaidDecompress)
                ? ClaidProvider.DecompressNone
                : settings.ClaidDecompress,
            ClaidPolish = settings.ClaidPolish,
            ClaidHdr = settings.ClaidHdr,
            ClaidSharpness = settings.ClaidSharpness,
            TopazKeyState = _apiKeyProtector.GetKeyState(settings.TopazApiKeyEncrypted),
            TopazMethodId = (int)settings.TopazMethod,
            TopazModel = settings.TopazModel,
            SharpenModels = TopazDefaults.SharpenModels.ToList(),
            DenoiseModels = TopazDefaults.DenoiseModels.ToList(),
            showDebugInfo = settings.showDebugInfo,
            SerialNumber = settings.SerialNumber,
            StoreUrl = await _licenseService.GetStoreUrlAsync(),
            LicenseStatus = await _licenseService.GetLicenseStatusAsync(),
            TrialPeriodEnd = _licenseService.GetTrialPeriodEnd()
        };

        model.AvailableProviders = await PrepareEnumSelectListAsync<EnhanceProvider>(model.ProviderId);
        model.AvailableTopazMethods = await PrepareEnumSelectListAsync<TopazMethod>(model.TopazMethodId);

        // Labels come from DecompressPrefix plus the option value; the item is selected when it
        // equals the model's value.
        foreach (var value in new[] { ClaidProvider.DecompressNone, ClaidProvider.DecompressAuto, ClaidProvider.DecompressNormal, ClaidProvider.DecompressStrong })
        {
            model.AvailableDecompress.Add(new SelectListItem(await GetResourceSafeAsync(PictureLocaleKeys.DecompressPrefix + value), value, value == model.ClaidDecompress));
        }

        try
        {
            // BackupFolder is assigned before the statistics, so it stays set if only the
            // statistics fail.
            model.BackupFolder = _fileStore.BackupFolder;
            var (count, bytes) = _fileStore.GetBackupStatistics();
            model.BackupStatistics = await GetResourceSafeAsync(PictureLocaleKeys.BackupStatistics, count, FormatFileSize(bytes));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            model.BackupStatistics = ex.Message;
        }

        return model;
    }

    /// <summary>
    /// Converts to the current user's time zone and formats with the round-trip "o" pattern.
    /// </summary>
    private async Task<string> GetIsoStringAsync(DateTime utc)
    {
        var local = await _dateTimeHelper.ConvertToUserTimeAsync(utc, DateTimeKind.Utc);

        return local.ToString("o");
    }
}
