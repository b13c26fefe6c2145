/*
 * A view model that carries the plugin's admin settings between the configuration page and its
 * controller. Each labelled property takes its display text from a localization resource key,
 * built by joining a shared prefix with the field name. Range attributes bound the numeric inputs,
 * so model validation rejects values outside those limits. The constructor creates the select
 * lists and model-name lists empty, so they can be enumerated before anything fills them. The
 * three secret keys render as password inputs and skip trimming, and each has an integer state
 * property beside it.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc.Rendering;
using System.ComponentModel.DataAnnotations;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Domain;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.AIPictureEnhancer.Models;

/// <summary>
/// Represents plugin configuration model.
/// </summary>
public record ConfigurationModel : BaseNopModel
{
    #region Constants

    /// <summary>
    /// Joined at compile time with each field name to form a resource key, so "Enabled" yields this
    /// prefix followed by "Enabled"; renaming the prefix means renaming every matching resource.
    /// </summary>
    private const string AI_PICTURE_ENHANCER_FIELD_PATH = "Admin.MelveVo.Plugin.Misc.AIPictureEnhancer.Fields.";

    #endregion

    #region Ctor

    /// <summary>
    /// Code that reads these collections gets an empty list rather than null when nothing has been
    /// added.
    /// </summary>
    public ConfigurationModel()
    {
        AvailableProviders = new List<SelectListItem>();
        AvailableDecompress = new List<SelectListItem>();
        AvailableTopazMethods = new List<SelectListItem>();
        SharpenModels = new List<string>();
        DenoiseModels = new List<string>();
    }

    #endregion

    #region Properties


    [NopResourceDisplayName(AI_PICTURE_ENHANCER_FIELD_PATH + "Enabled")]
    public bool Enabled { get; set; }

    [NopResourceDisplayName(AI_PICTURE_ENHANCER_FIELD_PATH + "Provider")]
    public int ProviderId { get; set; }

    /// <summary>
    /// The option list shown for the provider dropdown, whose chosen value binds to ProviderId.
    /// </summary>
    public IList<SelectListItem> AvailableProviders { get; set; }

    /// <summary>
    /// Both bounds are inclusive, so 40 and 100 pass validation and 39 makes the model state
    /// invalid.
    /// </summary>
    [NopResourceDisplayName(AI_PICTURE_ENHANCER_FIELD_PATH + "JpegQuality")]
    [Range(40, 100)]
    public int JpegQuality { get; set; }

    [NopResourceDisplayName(AI_PICTURE_ENHANCER_FIELD_PATH + "WebpQuality")]
    [Range(40, 100)]
    public int WebpQuality { get; set; }

    [NopResourceDisplayName(AI_PICTURE_ENHANCER_FIELD_PATH + "ParallelPictures")]
    [Range(1, 5)]
    public int ParallelPictures { get; set; }

    /// <summary>
    /// The accepted span runs from half a minute to thirty minutes.
    /// </summary>
    [NopResourceDisplayName(AI_PICTURE_ENHANCER_FIELD_PATH + "TimeoutSeconds")]
    [Range(30, 1800)]
    public int TimeoutSeconds { get; set; }

    [NopResourceDisplayName(AI_PICTURE_ENHANCER_FIELD_PATH + "MaxMegapixels")]
    [Range(1, 100)]
    public int MaxMegapixels { get; set; }


    [NopResourceDisplayName(AI_PICTURE_ENHANCER_FIELD_PATH + "BackupFolder")]
    public string BackupFolder { get; set; }

    public string BackupStatistics { get; set; }


    [NopResourceDisplayName(AI_PICTURE_ENHANCER_FIELD_PATH + "CloudflareAccountId")]
    public string CloudflareAccountId { get; set; }

    [NopResourceDisplayName(AI_PICTURE_ENHANCER_FIELD_PATH + "CloudflareApiToken")]
    [DataType(DataType.Password)]
    [NoTrim]
    public string CloudflareApiToken { get; set; }

    public int CloudflareTokenState { get; set; }

    [NopResourceDisplayName(AI_PICTURE_ENHANCER_FIELD_PATH + "CloudflareEnhanceDetails")]
    public bool CloudflareEnhanceDetails { get; set; }

    [NopResourceDisplayName(AI_PICTURE_ENHANCER_FIELD_PATH + "ClaidApiKey")]
    [DataType(DataType.Password)]
    [NoTrim]
    public string ClaidApiKey { get; set; }

    public int ClaidKeyState { get; set; }

    [NopResourceDisplayName(AI_PICTURE_ENHANCER_FIELD_PATH + "ClaidDecompress")]
    public string ClaidDecompress { get; set; }

    /// <summary>
    /// The option list for the ClaidDecompress dropdown, which binds its chosen string value.
    /// </summary>
    public IList<SelectListItem> AvailableDecompress { get; set; }

    [NopResourceDisplayName(AI_PICTURE_ENHANCER_FIELD_PATH + "ClaidPolish")]
    public bool ClaidPolish { get; set; }

    /// <summary>
    /// Accepts 0 through 100 inclusive, so 0 is a valid setting.
    /// </summary>
    [NopResourceDisplayName(AI_PICTURE_ENHANCER_FIELD_PATH + "ClaidHdr")]
    [Range(0, 100)]
    public int ClaidHdr { get; set; }

    [NopResourceDisplayName(AI_PICTURE_ENHANCER_FIELD_PATH + "ClaidSharpness")]
    [Range(0, 100)]
    public int ClaidSharpness { get; set; }


    [NopResourceDisplayName(AI_PICTURE_ENHANCER_FIELD_PATH + "TopazApiKey")]
    [DataType(DataType.Password)]
    [NoTrim]
    public string TopazApiKey { get; set; }

    public int TopazKeyState { get; set; }

    [NopResourceDisplayName(AI_PICTURE_ENHANCER_FIELD_PATH + "TopazMethod")]
    public int TopazMethodId { get; set; }

    /// <summary>
    /// The option list whose chosen value binds to TopazMethodId.
    /// </summary>
    public IList<SelectListItem> AvailableTopazMethods { get; set; }

    [NopResourceDisplayName(AI_PICTURE_ENHANCER_FIELD_PATH + "TopazModel")]
    public string TopazModel { get; set; }

    public IList<string> SharpenModels { get; set; }

    public IList<string> DenoiseModels { get; set; }


    /// <summary>
    /// The resource key uses the same lower-case "showDebugInfo" spelling as the property, so the
    /// matching resource entry must use that casing too.
    /// </summary>
    [NopResourceDisplayName(AI_PICTURE_ENHANCER_FIELD_PATH + "showDebugInfo")]
    public bool showDebugInfo { get; set; }


    [NopResourceDisplayName(AI_PICTURE_ENHANCER_FIELD_PATH + "SerialNumber")]
    public string SerialNumber { get; set; }


    [NopResourceDisplayName(AI_PICTURE_ENHANCER_FIELD_PATH + "StoreUrl")]
    public string StoreUrl { get; set; }

    public LicenseStatus LicenseStatus { get; set; }

    public string TrialPeriodEnd { get; set; }

    #endregion
}
