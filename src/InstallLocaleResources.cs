/*
 * Keeps one table of the plug-in's locale resource keys, each with its default English text, and
 * writes it through the localization service: the whole table on install, deletion of its keys on
 * uninstall, and a top-up on update. The key prefixes are concatenated when the type is
 * initialized, so each key is the exact string that other code looks up. The localization service
 * is resolved through EngineContext on each use instead of being injected, so the engine must
 * exist before any method here runs. Install and release updates overwrite texts an admin has
 * edited, while an ordinary update only adds keys whose lookup returns the key itself.
 */
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Misc.AIPictureEnhancer;

/// <summary>
/// Installs, removes and updates the locale resources (default English texts) that the plug-in reads.
/// </summary>
public static class InstallLocaleResources
{
    #region Fields

    /// <summary>
    /// Prefix shared by controller messages, model factory texts, licence texts and view texts. A
    /// key is this prefix followed by a dotted path, such as View.Save.
    /// </summary>
    private const string MainPrefix = "MelveVo.Plugin.Misc.AIPictureEnhancer.";
    /// <summary>
    /// Repeats a plug-in path after MainPrefix, matching how the settings-controller keys are
    /// built.
    /// </summary>
    private const string SettingsPrefix = MainPrefix + "Plugins.Misc.AIPictureEnhancer.";
    /// <summary>
    /// Has its own root, unlike the other prefixes, matching the keys of the enhance messages.
    /// </summary>
    private const string MessagePrefix = "Plugins.ZENDATRA.AIPictureEnhancer.";
    /// <summary>
    /// A field label key is this prefix plus the model property name exactly as spelled, such as
    /// Enabled or showDebugInfo.
    /// </summary>
    private const string FieldPrefix = "Admin.MelveVo.Plugin.Misc.AIPictureEnhancer.Fields.";
    private const string PicturePrefix = "Admin.MelveVo.Plugin.Misc.AIPictureEnhancer.Pictures.";
    /// <summary>
    /// An enum text key is this prefix plus the enum type and member name, such as
    /// EnhanceStatus.Enhanced.
    /// </summary>
    private const string DomainEnumPrefix = "Enums.MelveVo.Plugin.Misc.AIPictureEnhancer.Domain.";
    /// <summary>
    /// The licence status enum has its own prefix without the Domain segment, so its keys end in
    /// just the member name, such as Expired.
    /// </summary>
    private const string LicenseEnumPrefix = "Enums.MelveVo.Plugin.Misc.AIPictureEnhancer.LicenseStatus.";

    /// <summary>
    /// Every resource key of the plug-in, spelled as the code builds it, with its default English text.
    /// </summary>
    private static readonly Dictionary<string, string> _resources = new()
    {
        #region Controllers

        [SettingsPrefix + "Settings.KeyLooksBroken"] = "A stored API key cannot be decrypted (the encryption key has changed). Enter the key again and save.",
        [SettingsPrefix + "Settings.TestConnection.Failed"] = "The connection test failed: {0}",
        [SettingsPrefix + "Settings.KeyRemoved"] = "The API key was removed.",
        [SettingsPrefix + "Configuration.Resources.Restored"] = "The default texts of the plug-in were restored.",
        [MainPrefix + "picture.action.canceled"] = "Canceled.",

        #endregion

        #region Enhance messages

        [MessagePrefix + "MsgDisabled"] = "The AI Picture Enhancer plug-in is disabled.",
        [MessagePrefix + "MsgLicenseInactive"] = "The licence of AI Picture Enhancer is not active.",
        [MessagePrefix + "MsgNotFound"] = "Picture #{0} was not found.",
        [MessagePrefix + "MsgCannotRead"] = "Picture #{0}: its file could not be read.",
        [MessagePrefix + "MsgUnsupported"] = "Picture #{0} skipped: the format {1} is not supported.",
        [MessagePrefix + "MsgAnimated"] = "Picture #{0} skipped: animated pictures are not supported.",
        [MessagePrefix + "MsgTooLarge"] = "Picture #{0} skipped: {1} x {2} pixels is more than {3} megapixels.",
        [MessagePrefix + "MsgPreviewed"] = "Picture #{0}: the preview is ready; approve or reject it.",
        [MessagePrefix + "MsgNoPreview"] = "Picture #{0} has no preview.",
        [MessagePrefix + "MsgChanged"] = "Picture #{0} has changed since its preview was made; enhance it again.",
        [MessagePrefix + "MsgApproved"] = "Picture #{0}: the preview was approved and the original backed up.",
        [MessagePrefix + "MsgRejected"] = "Picture #{0}: the preview was rejected.",
        [MessagePrefix + "MsgNoBackup"] = "Picture #{0} has no usable backup of its original.",
        [MessagePrefix + "MsgRestored"] = "Picture #{0}: the original was restored.",

        #endregion

        #region Pictures page and settings page (model factory)

        [MainPrefix + "Pictures.PluginDisabled"] = "The plug-in is disabled; enable it on the settings page.",
        [MainPrefix + "Pictures.Other"] = "(no product)",
        [MainPrefix + "Pictures.LastTimeDate"] = "last enhanced {0}",
        [MainPrefix + "Pictures.MoreProducts"] = "and {0} more product(s)",
        [MainPrefix + "Configuration.BackupStatistics"] = "{0} original(s) backed up, {1}",
        [MainPrefix + "Configuration.ClaidDecompress.off"] = "Off",
        [MainPrefix + "Configuration.ClaidDecompress.auto"] = "Auto",
        [MainPrefix + "Configuration.ClaidDecompress.medium"] = "Medium",
        [MainPrefix + "Configuration.ClaidDecompress.strong"] = "Strong",

        #endregion

        #region Admin menu

        ["Admin.Menu.Enhance"] = "Enhance pictures",
        ["Admin.Menu.Settings"] = "Settings",
        ["MelveVo.AIPictureEnhancer.Admin.Menu"] = "AI Picture Enhancer",

        #endregion

        #region Configuration model

        [FieldPrefix + "Enabled"] = "Enabled",
        [FieldPrefix + "Provider"] = "AI service",
        [FieldPrefix + "JpegQuality"] = "JPEG quality",
        [FieldPrefix + "WebpQuality"] = "WebP quality",
        [FieldPrefix + "ParallelPictures"] = "Pictures at a time",
        [FieldPrefix + "TimeoutSeconds"] = "Timeout (seconds)",
        [FieldPrefix + "MaxMegapixels"] = "Maximum megapixels",
        [FieldPrefix + "BackupFolder"] = "Backup folder",
        [FieldPrefix + "CloudflareAccountId"] = "Cloudflare account ID",
        [FieldPrefix + "CloudflareApiToken"] = "Cloudflare API token",
        [FieldPrefix + "CloudflareEnhanceDetails"] = "Enhance details",
        [FieldPrefix + "ClaidApiKey"] = "Claid API key",
        [FieldPrefix + "ClaidDecompress"] = "Remove compression artefacts",
        [FieldPrefix + "ClaidPolish"] = "Polish",
        [FieldPrefix + "ClaidHdr"] = "HDR",
        [FieldPrefix + "ClaidSharpness"] = "Sharpness",
        [FieldPrefix + "TopazApiKey"] = "Topaz API key",
        [FieldPrefix + "TopazMethod"] = "Topaz method",
        [FieldPrefix + "TopazModel"] = "Topaz model",
        [FieldPrefix + "showDebugInfo"] = "Debug logging",
        [FieldPrefix + "SerialNumber"] = "Serial number",
        [FieldPrefix + "StoreUrl"] = "Store URL",

        #endregion

        #region Picture search model

        [PicturePrefix + "PictureKind"] = "Picture kind",
        [PicturePrefix + "Status"] = "Status",
        [PicturePrefix + "SearchText"] = "Product name or SKU",

        #endregion

        #region Enums

        [DomainEnumPrefix + "EnhanceProvider.Cloudflare"] = "Cloudflare Workers AI",
        [DomainEnumPrefix + "EnhanceProvider.Claid"] = "Claid.ai",
        [DomainEnumPrefix + "EnhanceProvider.Topaz"] = "Topaz",
        [DomainEnumPrefix + "EnhanceStatus.All"] = "All",
        [DomainEnumPrefix + "EnhanceStatus.NotEnhanced"] = "Not enhanced",
        [DomainEnumPrefix + "EnhanceStatus.WaitingForApproval"] = "Waiting for approval",
        [DomainEnumPrefix + "EnhanceStatus.Enhanced"] = "Enhanced",
        [DomainEnumPrefix + "PictureKind.All"] = "All",
        [DomainEnumPrefix + "PictureKind.Product"] = "Product pictures",
        [DomainEnumPrefix + "PictureKind.Other"] = "Other pictures",
        [DomainEnumPrefix + "TopazMethod.Sharpen"] = "Sharpen",
        [DomainEnumPrefix + "TopazMethod.Denoise"] = "Denoise",
        [LicenseEnumPrefix + "Unregistered"] = "Trial",
        [LicenseEnumPrefix + "Registered"] = "Registered",
        [LicenseEnumPrefix + "Expired"] = "Expired",
        [LicenseEnumPrefix + "BadProof"] = "Invalid licence proof",
        [LicenseEnumPrefix + "BadSerialNumber"] = "Invalid serial number",
        [LicenseEnumPrefix + "Development"] = "Development",
        [LicenseEnumPrefix + "ContactToSupport"] = "Contact support",
        [LicenseEnumPrefix + "TrialExpired"] = "Trial expired",

        #endregion

        #region Licence

        [MainPrefix + "Licence.TrialEnds"] = "The trial period of AI Picture Enhancer ends on {0}. Enter a serial number on the settings page.",
        [MainPrefix + "Licence.TrialExpired"] = "The trial period of AI Picture Enhancer has ended. Enter a serial number on the settings page.",
        [MainPrefix + "Licence.BadSerialNumber"] = "The serial number of AI Picture Enhancer was refused: {0}",
        [MainPrefix + "Licence.Status"] = "Licence status",
        [MainPrefix + "Licence.TrialPeriodEnd"] = "Trial period ends",
        [MainPrefix + "Licence.ExtendTrial"] = "Extend trial",

        #endregion

        #region Views

        [MainPrefix + "View.Configure.Title"] = "AI Picture Enhancer settings",
        [MainPrefix + "View.Save"] = "Save",
        [MainPrefix + "View.General"] = "General",
        [MainPrefix + "View.KeyState.NotSet"] = "No key stored.",
        [MainPrefix + "View.KeyState.Stored"] = "A key is stored (leave the field empty to keep it).",
        [MainPrefix + "View.KeyState.Unreadable"] = "The stored key cannot be read; enter it again.",
        [MainPrefix + "View.RemoveKey"] = "Remove key",
        [MainPrefix + "View.TestConnection"] = "Test connection",
        [MainPrefix + "View.Backup"] = "Backups",
        [MainPrefix + "View.License"] = "Licence",
        [MainPrefix + "View.Log"] = "Log file and texts",
        [MainPrefix + "View.DownloadLog"] = "Download log file",
        [MainPrefix + "View.ClearLog"] = "Clear log file",
        [MainPrefix + "View.RestoreResources"] = "Restore default texts",
        [MainPrefix + "View.Pictures.Title"] = "Enhance pictures",
        [MainPrefix + "View.Search"] = "Search",
        [MainPrefix + "View.ProductIds"] = "Product IDs (comma-separated)",
        [MainPrefix + "View.SelectedProducts"] = "{0} selected product(s)",
        [MainPrefix + "View.ShowAll"] = "Show all pictures",
        [MainPrefix + "View.LicenseExpired"] = "The licence or trial period has expired: pictures cannot be enhanced or approved.",
        [MainPrefix + "View.EnhanceAll"] = "Enhance all",
        [MainPrefix + "View.Progress"] = "{0} of {1} pictures processed",
        [MainPrefix + "View.Working"] = "Working...",
        [MainPrefix + "View.PageInfo"] = "{0}-{1} of {2}",
        [MainPrefix + "View.NoPictures"] = "No pictures found.",
        [MainPrefix + "View.Error"] = "Error",
        [MainPrefix + "View.Column.Picture"] = "Picture",
        [MainPrefix + "View.Column.Product"] = "Product",
        [MainPrefix + "View.Column.Size"] = "Size",
        [MainPrefix + "View.Column.FileSize"] = "File size",
        [MainPrefix + "View.Column.Format"] = "Format",
        [MainPrefix + "View.Column.Status"] = "Status",
        [MainPrefix + "View.Column.Preview"] = "Preview size",
        [MainPrefix + "View.Column.Actions"] = "Actions",
        [MainPrefix + "View.Enhance"] = "Enhance",
        [MainPrefix + "View.Approve"] = "Approve",
        [MainPrefix + "View.Reject"] = "Reject",
        [MainPrefix + "View.Restore"] = "Restore original",
        [MainPrefix + "View.Original"] = "Original",
        [MainPrefix + "View.Preview"] = "Preview",
        [MainPrefix + "View.Compare"] = "Compare",
        [MainPrefix + "View.ProductCard"] = "AI Picture Enhancer",
        [MainPrefix + "View.EnhanceSelected"] = "Enhance pictures of selected products",

        #endregion
    };

    #endregion

    #region Utilities

    /// <summary>
    /// Resolved again on every access, which lets these static methods work outside a request, but
    /// only once EngineContext has been set up.
    /// </summary>
    private static ILocalizationService Service => EngineContext.Current.Resolve<ILocalizationService>();

    #endregion

    #region Methods

    /// <summary>
    /// Adds every resource, overwriting existing texts with the default English ones.
    /// </summary>
    public static Task InstallAsync() => Service.AddOrUpdateLocaleResourceAsync(_resources);

    /// <summary>
    /// Deletes every resource of the plug-in.
    /// </summary>
    /// <param name="systemName">System name of the plug-in being uninstalled.</param>
    public static Task UnInstallAsync(string systemName) => Service.DeleteLocaleResourcesAsync(_resources.Keys.ToList());

    /// <summary>
    /// Adds the missing resources; on a release also overwrites the texts of the existing ones.
    /// </summary>
    /// <param name="aRelease">Whether a new release is being installed.</param>
    public static async Task UpdateAsync(bool aRelease)
    {
        // Resolved once, so the loop below does not resolve the service for every key.
        var service = Service;
        // A release overwrites every text and returns, so admin edits are replaced by the shipped
        // defaults and the per-key lookups are skipped.
        if (aRelease)
        {
            await service.AddOrUpdateLocaleResourceAsync(_resources);
            return;
        }

        // A key counts as missing when the lookup returns the key itself. For example, if only
        // View.Save lacks a text, this dictionary holds just that one key and every edited text is
        // kept.
        var missing = new Dictionary<string, string>();
        // The lookups run one after another, one awaited call per key in the table.
        foreach (var (key, value) in _resources)
            if (await service.GetResourceAsync(key) == key)
                missing[key] = value;

        // Nothing is written when no key is missing, so a routine update usually leaves the
        // resources untouched.
        if (missing.Count > 0)
            await service.AddOrUpdateLocaleResourceAsync(missing);
    }

    #endregion
}
