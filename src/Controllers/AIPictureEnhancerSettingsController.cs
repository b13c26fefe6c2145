/*
 * Serves the plugin's admin configuration page and the POST actions that change it. Each change
 * loads the stored settings, edits them, saves them and clears the settings caches, then redirects
 * back to the GET Configure page. The save, connection-test and key-removal posts share the
 * Configure action name, and FormValueRequired picks the one whose submit button is in the form. A
 * connection test saves the form first, then probes the provider that ProviderFactory returns.
 * Other actions clear or download the log file, restore locale resources and renew the trial
 * through the base class's _vsn.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Api;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Api.Claid;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Domain;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Factories;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Infrastructure;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Logger;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Models;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Misc.AIPictureEnhancer.Controllers
{
    /// <summary>
    /// Settings controller for the AI Picture Enhancer plugin.
    /// </summary>
    public class AIPictureEnhancerSettingsController : AIPictureEnhancerBaseController
    {
        #region Fields

        /// <summary>
        /// Builds the view model from settings, both for the GET page and for redisplay after
        /// failed validation.
        /// </summary>
        private readonly AIPictureEnhancerModelFactory _modelFactory;
        /// <summary>
        /// Encrypts submitted keys, so settings only ever receive the encrypted form of a key from
        /// this controller.
        /// </summary>
        private readonly ApiKeyProtector _apiKeyProtector;
        private readonly ZENDATRALogger _zendatraLogger;
        private readonly INopFileProvider _fileProvider;
        private readonly ISettingService _settingService;
        private readonly IStaticCacheManager _staticCacheManager;
        /// <summary>
        /// Resolves the provider implementation whose TestConnectionAsync is probed.
        /// </summary>
        private readonly ProviderFactory _providerFactory;

        #endregion

        #region Ctor

        public AIPictureEnhancerSettingsController(AIPictureEnhancerModelFactory modelFactory,
            ApiKeyProtector apiKeyProtector,
            ZENDATRALogger zendatraLogger,
            ILocalizationService localizationService,
            INopFileProvider fileProvider,
            INotificationService notificationService,
            ISettingService settingService,
            IStaticCacheManager staticCacheManager,
            IWorkContext workContext,
            ProviderFactory providerFactory,
            TestDataPlugin vsn) : base(localizationService, notificationService, workContext, vsn)
        {
            _modelFactory = modelFactory;
            _apiKeyProtector = apiKeyProtector;
            _zendatraLogger = zendatraLogger;
            _fileProvider = fileProvider;
            _settingService = settingService;
            _staticCacheManager = staticCacheManager;
            _providerFactory = providerFactory;
        }

        #endregion

        #region Utilities

        /// <summary>
        /// Every POST ends here, so notifications appear on a fresh GET of the page and a browser
        /// refresh does not resubmit the form.
        /// </summary>
        private IActionResult RedirectToConfigure()
        {
            return RedirectToAction("Configure", "AIPictureEnhancerSettings", new { area = AreaNames.ADMIN });
        }

        private async Task<AIPictureEnhancerSettings> LoadSettingsAsync()
        {
            return await _settingService.LoadSettingAsync<AIPictureEnhancerSettings>();
        }

        /// <summary>
        /// Saves first, then drops the setting service cache and the static all-settings dictionary
        /// entry, so the next LoadSettingsAsync and other readers see the new values instead of
        /// cached ones.
        /// </summary>
        private async Task SaveSettingsAsync(AIPictureEnhancerSettings settings)
        {
            await _settingService.SaveSettingAsync(settings);
            await _settingService.ClearCacheAsync();
            await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);
        }

        /// <summary>
        /// Case-insensitive parse, so "claid" matches Claid. IsDefined is needed because TryParse
        /// also accepts numeric strings, which can yield values outside the enum; those, like null
        /// or empty input, give null.
        /// </summary>
        private static EnhanceProvider? ParseProvider(string value)
        {
            return Enum.TryParse<EnhanceProvider>(value, true, out var parsed) && Enum.IsDefined(parsed)
                ? parsed
                : null;
        }

        /// <summary>
        /// Copies form values into settings and clamps them to allowed ranges. For example,
        /// JpegQuality 120 becomes 100, 10 becomes 40, and TimeoutSeconds 5 becomes 30. An
        /// undefined ProviderId falls back to Cloudflare.
        /// </summary>
        private void ApplyModel(ConfigurationModel model, AIPictureEnhancerSettings settings)
        {
            settings.Enabled = model.Enabled;
            settings.Provider = Enum.IsDefined(typeof(EnhanceProvider), model.ProviderId)
                ? (EnhanceProvider)model.ProviderId
                : EnhanceProvider.Cloudflare;

            settings.JpegQuality = Math.Clamp(model.JpegQuality, 40, 100);
            settings.WebpQuality = Math.Clamp(model.WebpQuality, 40, 100);
            settings.ParallelPictures = Math.Clamp(model.ParallelPictures, 1, 5);
            settings.TimeoutSeconds = Math.Clamp(model.TimeoutSeconds, 30, 1800);
            settings.MaxMegapixels = Math.Clamp(model.MaxMegapixels, 1, 100);

            // Trimmed, with null stored as empty, and cut to at most 100 characters.
            settings.CloudflareAccountId = CommonHelper.EnsureMaximumLength(
                model.CloudflareAccountId?.Trim() ?? string.Empty, 100);
            // A blank key field leaves the stored encrypted key untouched, so the admin does not
            // retype keys on every save. Clearing a key is done only by RemoveKey.
            if (!string.IsNullOrWhiteSpace(model.CloudflareApiToken))
                settings.CloudflareApiTokenEncrypted = _apiKeyProtector.Encrypt(model.CloudflareApiToken.Trim());
            settings.CloudflareEnhanceDetails = model.CloudflareEnhanceDetails;

            if (!string.IsNullOrWhiteSpace(model.ClaidApiKey))
                settings.ClaidApiKeyEncrypted = _apiKeyProtector.Encrypt(model.ClaidApiKey.Trim());
            // Only the three named decompress values pass through. Any other submitted value is
            // stored as DecompressNone.
            settings.ClaidDecompress = model.ClaidDecompress is ClaidProvider.DecompressAuto or ClaidProvider.DecompressNormal or ClaidProvider.DecompressStrong
                ? model.ClaidDecompress
                : ClaidProvider.DecompressNone;
            settings.ClaidPolish = model.ClaidPolish;
            settings.ClaidHdr = Math.Clamp(model.ClaidHdr, 0, 100);
            settings.ClaidSharpness = Math.Clamp(model.ClaidSharpness, 0, 100);

            if (!string.IsNullOrWhiteSpace(model.TopazApiKey))
                settings.TopazApiKeyEncrypted = _apiKeyProtector.Encrypt(model.TopazApiKey.Trim());
            // An undefined method id falls back to Sharpen, the same way the provider falls back
            // above.
            settings.TopazMethod = Enum.IsDefined(typeof(TopazMethod), model.TopazMethodId)
                ? (TopazMethod)model.TopazMethodId
                : TopazMethod.Sharpen;
            settings.TopazModel = CommonHelper.EnsureMaximumLength(model.TopazModel?.Trim() ?? string.Empty, 100);

            settings.showDebugInfo = model.showDebugInfo;
            // Null becomes empty. Unlike the account id and model name, this value is not
            // length-limited.
            settings.SerialNumber = model.SerialNumber?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// Rebuilds the model with the freshly submitted values after a validation failure, so
        /// key/status/licence fields are not reset to their defaults.
        /// </summary>
        private async Task<IActionResult> PrepareModelOnPostAsync(ConfigurationModel model)
        {
            // Starts from the stored settings so the factory fills the key states and licence
            // fields, then overlays only the editable inputs. Secret key inputs are not copied
            // back, so the redisplayed form shows them empty.
            var fresh = await _modelFactory.PrepareConfigurationModelAsync(await LoadSettingsAsync());
            fresh.Enabled = model.Enabled;
            fresh.ProviderId = model.ProviderId;
            fresh.JpegQuality = model.JpegQuality;
            fresh.WebpQuality = model.WebpQuality;
            fresh.ParallelPictures = model.ParallelPictures;
            fresh.TimeoutSeconds = model.TimeoutSeconds;
            fresh.MaxMegapixels = model.MaxMegapixels;
            fresh.CloudflareAccountId = model.CloudflareAccountId;
            fresh.CloudflareEnhanceDetails = model.CloudflareEnhanceDetails;
            fresh.ClaidDecompress = model.ClaidDecompress;
            fresh.ClaidPolish = model.ClaidPolish;
            fresh.ClaidHdr = model.ClaidHdr;
            fresh.ClaidSharpness = model.ClaidSharpness;
            fresh.TopazMethodId = model.TopazMethodId;
            fresh.TopazModel = model.TopazModel;
            fresh.showDebugInfo = model.showDebugInfo;
            fresh.SerialNumber = model.SerialNumber;

            return View(GetViewName("Configure"), fresh);
        }

        #endregion

        #region Public methods

        [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
        public async Task<IActionResult> Configure()
        {
            var model = await _modelFactory.PrepareConfigurationModelAsync(await LoadSettingsAsync());
            // Licence notices are added before the view is rendered, so they appear on this page.
            await NotifyAboutLicenceAsync();

            // Key states come from the model factory. A single warning covers any provider whose
            // stored key is marked Broken.
            if (model.CloudflareTokenState == KeyState.Broken || model.ClaidKeyState == KeyState.Broken ||
                model.TopazKeyState == KeyState.Broken)
            {
                _notificationService.WarningNotification(
                    await T("Plugins.Misc.AIPictureEnhancer.Settings.KeyLooksBroken"));
            }

            return View(GetViewName("Configure"), model);
        }

        [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
        [FormValueRequired("save")]
        [HttpPost]
        public async Task<IActionResult> Configure(ConfigurationModel model)
        {
            // Invalid input is redisplayed without saving anything.
            if (!ModelState.IsValid)
                return await PrepareModelOnPostAsync(model);

            var settings = await LoadSettingsAsync();
            ApplyModel(model, settings);
            await SaveSettingsAsync(settings);
            // Runs after every successful save here and in TestConnection.
            await _vsn.RefreshRegisterAsync();

            _notificationService.SuccessNotification(
                await _localizationService.GetResourceAsync("Admin.Plugins.Saved"));

            return RedirectToConfigure();
        }

        [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
        [FormValueRequired("testconnection")]
        [HttpPost, ActionName("Configure")]
        public async Task<IActionResult> TestConnection(ConfigurationModel model)
        {
            // Same validation path as a plain save.
            if (!ModelState.IsValid)
                return await PrepareModelOnPostAsync(model);

            // Apply the form values so the probe reflects what the admin sees right now (a freshly
            // typed key, a changed account id) even before the settings are saved.
            var settings = await LoadSettingsAsync();
            ApplyModel(model, settings);
            // Because the form is saved before probing, a test keeps the submitted values even
            // when the probe fails.
            await SaveSettingsAsync(settings);
            await _vsn.RefreshRegisterAsync();

            // The testProvider form field picks which provider to probe. A missing or unknown
            // value falls back to settings.Provider, which ApplyModel has just set from the form.
            var provider = ParseProvider((string)Request.Form["testProvider"]) ?? settings.Provider;

            // The probe is capped at 60 seconds regardless of the TimeoutSeconds setting. The
            // source is disposed when the method returns.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            var result = await _providerFactory.Get(provider).TestConnectionAsync(settings, timeout.Token);

            // On failure the provider's message is inserted into a localized template. On success
            // it is shown as returned.
            if (result.Success)
                _notificationService.SuccessNotification(result.Message);
            else
                _notificationService.ErrorNotification(
                    await T("Plugins.Misc.AIPictureEnhancer.Settings.TestConnection.Failed", result.Message));

            return RedirectToConfigure();
        }

        [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
        [FormValueRequired("removekey")]
        [HttpPost, ActionName("Configure")]
        public async Task<IActionResult> RemoveKey()
        {
            var settings = await LoadSettingsAsync();

            // The keyProvider form field names which key to clear.
            var provider = ParseProvider((string)Request.Form["keyProvider"]);
            switch (provider)
            {
                case EnhanceProvider.Cloudflare:
                    // The empty string is what marks a key as removed, because ApplyModel never
                    // writes a blank key.
                    settings.CloudflareApiTokenEncrypted = string.Empty;
                    break;
                case EnhanceProvider.Claid:
                    settings.ClaidApiKeyEncrypted = string.Empty;
                    break;
                case EnhanceProvider.Topaz:
                    settings.TopazApiKeyEncrypted = string.Empty;
                    break;
                default:
                    // A missing or unknown provider returns without saving or showing any
                    // notification.
                    return RedirectToConfigure();
            }

            // Only the cleared key changes. The rest of the settings are saved as loaded.
            await SaveSettingsAsync(settings);
            _notificationService.SuccessNotification(
                await T("Plugins.Misc.AIPictureEnhancer.Settings.KeyRemoved"));

            return RedirectToConfigure();
        }

        [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
        [HttpPost]
        public async Task<IActionResult> RestoreDefaultResources()
        {
            // Any exception from reinstalling resources becomes an error notification instead of
            // failing the request.
            try
            {
                await InstallLocaleResources.InstallAsync();
                _notificationService.SuccessNotification(
                    await T("Plugins.Misc.AIPictureEnhancer.Configuration.Resources.Restored"));
            }
            catch (Exception ex)
            {
                await _notificationService.ErrorNotificationAsync(ex);
            }

            return RedirectToConfigure();
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
        public IActionResult ClearLogFile()
        {
            // Returns to the page with no notification either way.
            _zendatraLogger.ClearLogFile();
            return RedirectToConfigure();
        }

        [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
        public async Task<IActionResult> GetLogFile()
        {
            // When the logger returns null, the action just goes back to the page. Otherwise the
            // bytes are sent as plain text, named after the log file's path.
            var result = await _zendatraLogger.ReadAllBytesAsync();
            if (result is not null)
                return File(result, MimeTypes.TextPlain, _fileProvider.GetFileName(_zendatraLogger.GetLogFilePath()));

            return RedirectToConfigure();
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
        public async Task<IActionResult> ExtendTrial()
        {
            // On failure, errors are shown only when _vsn reports some. Otherwise the admin sees
            // no message. The success text is a fixed English string, not a localized resource.
            if (!await _vsn.RenewTrialPeriodAsync())
            {
                if (_vsn.HasErrors())
                {
                    foreach (var error in _vsn.GetErrors())
                        _notificationService.ErrorNotification(error);
                }
            }
            else
            {
                _notificationService.SuccessNotification("Trial period is renewed");
            }

            return RedirectToConfigure();
        }

        #endregion
    }
}
