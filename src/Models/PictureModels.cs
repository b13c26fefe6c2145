using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.AIPictureEnhancer.Models;

/// <summary>Picture list search model (filters).</summary>
public record PictureSearchModel : BaseSearchModel
{
    public PictureSearchModel()
    {
        AvailablePictureKinds = [];
        AvailableStatuses = [];
    }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.AIPictureEnhancer.Pictures.PictureKind")]
    public int PictureKindId { get; set; }
    public IList<SelectListItem> AvailablePictureKinds { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.AIPictureEnhancer.Pictures.Status")]
    public int StatusId { get; set; }
    public IList<SelectListItem> AvailableStatuses { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.AIPictureEnhancer.Pictures.SearchText")]
    public string SearchText { get; set; }

    /// <summary>Comma-separated ProductIds for Select-mode filtering.</summary>
    public string ProductIds { get; set; }

    /// <summary>Single ProductId when search is opened from a product's Pictures tab ("Find pictures").</summary>
    public int ProductId { get; set; }

    /// <summary>Number of products selected via the picker on Selection search mode (Products tab).</summary>
    public int SelectedProductCount { get; set; }

    /// <summary>Start the hunt automatically when the search page opens (after "Find & improve pictures").</summary>
    public bool AutoStart { get; set; }

    /// <summary>Hide the search block — used for preset hunts on a product's Pictures tab ("Find pictures").</summary>
    public bool HideSearchBlock { get; set; }

    /// <summary>Unique grid id, so several pictures grids can coexist on one page (product Pictures tab).</summary>
    public string GridName { get; set; }

    /// <summary>Pictures processed in parallel for the current product — drives the pictures batch progress bar.</summary>
    public int ParallelPictures { get; set; }

    /// <summary>True when the licence is expired — the enhance button is disabled.</summary>
    public bool LicenseExpired { get; set; }

    /// <summary>Readiness error (e.g. no prompts for the product category) — shows a warning on the page.</summary>
    public string ReadinessError { get; set; }

    /// <summary>Active AI provider, passed to the JS so Stability can use immediate (synchronous) processing.</summary>
    public string ProviderName { get; set; }
}

/// <summary>Picture (moderation) list model.</summary>
public record PictureListModel : BasePagedListModel<PictureRowModel>;

/// <summary>One row of the picture (moderation) screen.</summary>
public record PictureRowModel : BaseNopEntityModel
{
    public string ThumbUrl { get; set; }
    public int ProductId { get; set; }
    public string ProductName { get; set; }
    /// <summary>Non-empty when the picture is used by several products — names of the other ones (e.g. "also used by A, B").</summary>
    public string MoreProductsText { get; set; }
    public string SizeText { get; set; }
    public string FileSizeText { get; set; }
    public string FormatText { get; set; }
    public bool IsSupported { get; set; }
    public int StatusId { get; set; }
    public string StatusText { get; set; }
    public bool HasPreview { get; set; }
    public bool HasBackup { get; set; }
    public string PreviewFileSizeText { get; set; }
    /// <summary>Enhancement version counter (1, 2, …) shown as a chip when re-enhanced.</summary>
    public string Version { get; set; }
}
