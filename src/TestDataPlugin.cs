/*
 * Works out the plug-in's licence status from two stores: a trial start kept as a setting, and the
 * licence server's last answer for a serial number, kept as a generic attribute.
 * GetLicenseStatusAsync combines them: a matching Registered answer wins, then an expired trial,
 * then the stored answer, then Unregistered. RefreshRegisterAsync and RenewTrialPeriodAsync post
 * JSON through the plug-in's named HttpClient and update those stores. Network failures go into an
 * error list that HasErrors and GetErrors expose, and the trial start is cached in the instance
 * after its first read.
 */
using System.Globalization;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Misc.AIPictureEnhancer;

/// <summary>
/// The plugin's licence service: the trial period, and the serial number as the vendor's licence server
/// last answered for it.
/// </summary>
public class TestDataPlugin
{
    #region Fields

    /// <summary>
    /// A setting of its own, so that the trial start survives an uninstall and reinstall.
    /// </summary>
    private const string TrialStartKey = "melvevo.aipictureenhancer.trialstart";

    /// <summary>
    /// The licence server's last answer; UninstallAsync removes the attributes that start with "FoxAIEnhancer".
    /// </summary>
    private const string AnswerKey = "FoxAIEnhancer.LicenseAnswer";

    /// <summary>
    /// The answer attribute is looked up by this key group together with AnswerKey only, without
    /// any entity id.
    /// </summary>
    private const string AnswerKeyGroup = "Store";
    private const int TrialDays = 30;

    private readonly IRepository<GenericAttribute> _genericAttributeRepository;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILocalizationService _localizationService;
    private readonly ISettingService _settingService;
    private readonly IWebHelper _webHelper;
    /// <summary>
    /// Filled by RefreshRegisterAsync and RenewTrialPeriodAsync. Only RenewTrialPeriodAsync clears
    /// it first, so errors from a refresh stay until a renewal runs.
    /// </summary>
    private readonly List<string> _errors = new();
    /// <summary>
    /// Null until the trial start is first read or renewed, and then cached for the life of this
    /// instance.
    /// </summary>
    private DateTime? _trialStart;

    #endregion

    #region Ctor

    public TestDataPlugin(IRepository<GenericAttribute> genericAttributeRepository,
        IHttpClientFactory httpClientFactory,
        ILocalizationService localizationService,
        ISettingService settingService,
        IWebHelper webHelper)
    {
        _genericAttributeRepository = genericAttributeRepository;
        _httpClientFactory = httpClientFactory;
        _localizationService = localizationService;
        _settingService = settingService;
        _webHelper = webHelper;
    }

    #endregion

    #region Utilities

    private class LicenseAnswer
    {
        public string SerialNumber { get; set; }
        public LicenseStatus Status { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// The trial starts the first time the licence is checked.
    /// </summary>
    private async Task<DateTime> GetTrialStartAsync()
    {
        if (_trialStart.HasValue)
            return _trialStart.Value;

        var stored = await _settingService.GetSettingByKeyAsync<string>(TrialStartKey);
        // Parsing with RoundtripKind keeps the UTC kind of the stored o-format text. An absent or
        // unreadable value starts a new trial now and stores it.
        if (!DateTime.TryParse(stored, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var start))
        {
            start = DateTime.UtcNow;
            await _settingService.SetSettingAsync(TrialStartKey, start.ToString("o", CultureInfo.InvariantCulture));
        }

        _trialStart = start;

        return start;
    }

    /// <summary>
    /// The trial ends exactly TrialDays days after its start, at the same time of day.
    /// </summary>
    private async Task<DateTime> GetTrialEndAsync() => (await GetTrialStartAsync()).AddDays(TrialDays);

    private GenericAttribute GetAnswerAttribute() =>
        _genericAttributeRepository.Table.FirstOrDefault(x => x.KeyGroup == AnswerKeyGroup && x.Key == AnswerKey);

    private LicenseAnswer GetAnswer()
    {
        var value = GetAnswerAttribute()?.Value;

        // No attribute, or an empty value, gives null, which callers treat as having no answer.
        return string.IsNullOrEmpty(value) ? null : JsonConvert.DeserializeObject<LicenseAnswer>(value);
    }

    private async Task SaveAnswerAsync(LicenseAnswer answer)
    {
        var attribute = GetAnswerAttribute();
        var value = JsonConvert.SerializeObject(answer);
        // Only one answer is kept. The first save inserts the attribute, and later saves overwrite
        // its value and time.
        if (attribute is null)
        {
            await _genericAttributeRepository.InsertAsync(new GenericAttribute
            {
                KeyGroup = AnswerKeyGroup,
                Key = AnswerKey,
                Value = value,
                CreatedOrUpdatedDateUTC = DateTime.UtcNow
            });
            return;
        }

        attribute.Value = value;
        attribute.CreatedOrUpdatedDateUTC = DateTime.UtcNow;
        await _genericAttributeRepository.UpdateAsync(attribute);
    }

    /// <summary>
    /// Posts to the licence server; returns whether it accepted, and its message.
    /// </summary>
    private async Task<(bool Accepted, string Status, string Message)> PostToLicenseServerAsync(string action, JObject body)
    {
        var client = _httpClientFactory.CreateClient(AIPictureEnhancerDefaults.ApiHttpClientName);
        using var request = new HttpRequestMessage(HttpMethod.Post, AIPictureEnhancerDefaults.LicenseServerUrl + "/" + action)
        {
            Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json")
        };
        request.Headers.UserAgent.ParseAdd(AIPictureEnhancerDefaults.UserAgent);

        using var response = await client.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        // A body that is not JSON leaves json null. The message then falls back to the status
        // code, such as HTTP 502, and the returned status is null.
        JObject json = null;
        try
        {
            json = JObject.Parse(text);
        }
        catch (JsonException)
        {
        }

        var message = json?.Value<string>("message") ?? $"HTTP {(int)response.StatusCode}";

        // Accepted reflects only the HTTP status, and the server's own status field is returned
        // for the caller to check.
        return (response.IsSuccessStatusCode, json?.Value<string>("status"), message);
    }

    #endregion

    #region Methods

    public async Task<LicenseStatus> GetLicenseStatusAsync()
    {
        // Calling this starts the trial if it has never been started.
        var trialExpired = DateTime.UtcNow > await GetTrialEndAsync();
        var serialNumber = (await _settingService.LoadSettingAsync<AIPictureEnhancerSettings>()).SerialNumber;
        var answer = string.IsNullOrWhiteSpace(serialNumber) ? null : GetAnswer();
        // An answer stored for a different serial number is ignored, so changing the serial number
        // drops an earlier Registered result until the next refresh.
        if (answer?.SerialNumber != serialNumber)
            answer = null;

        // Registered wins over an expired trial. Any other stored status, such as BadSerialNumber,
        // is reported only while the trial is still running.
        if (answer?.Status == LicenseStatus.Registered)
            return LicenseStatus.Registered;

        if (trialExpired)
            return LicenseStatus.TrialExpired;

        return answer?.Status ?? LicenseStatus.Unregistered;
    }

    /// <summary>
    /// The end of the trial period, as text.
    /// </summary>
    public string GetTrialPeriodEnd()
    {
        // Waits synchronously for the trial end and formats it with invariant culture as
        // year-month-day digits.
        return GetTrialEndAsync().GetAwaiter().GetResult().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    public Task<string> GetStoreUrlAsync() => Task.FromResult(_webHelper.GetStoreLocation());

    /// <summary>
    /// Sends the serial number and the store URL to the licence server and keeps its answer.
    /// </summary>
    public async Task RefreshRegisterAsync()
    {
        var serialNumber = (await _settingService.LoadSettingAsync<AIPictureEnhancerSettings>()).SerialNumber;
        // Without a serial number nothing is sent, and the stored answer is left as it is.
        if (string.IsNullOrWhiteSpace(serialNumber))
            return;

        try
        {
            var (accepted, status, message) = await PostToLicenseServerAsync("register", new JObject
            {
                ["serialNumber"] = serialNumber,
                ["storeUrl"] = await GetStoreUrlAsync(),
                ["product"] = PluginLog.SystemName
            });

            // Anything other than an accepted HTTP reply whose status is exactly Registered is
            // saved as BadSerialNumber along with the server's message. For example, a 200 reply
            // with status Expired is saved that way.
            await SaveAnswerAsync(new LicenseAnswer
            {
                SerialNumber = serialNumber,
                Status = accepted && status == nameof(LicenseStatus.Registered) ? LicenseStatus.Registered : LicenseStatus.BadSerialNumber,
                Message = message
            });
        }
        catch (HttpRequestException ex)
        {
            // On HttpRequestException the previous answer is left in place and only the error text
            // is recorded.
            _errors.Add(ex.Message);
        }
    }

    /// <summary>
    /// Asks the licence server to extend the trial period.
    /// </summary>
    public async Task<bool> RenewTrialPeriodAsync()
    {
        // Clearing first means the errors read after this call describe only this attempt.
        _errors.Clear();
        try
        {
            var (accepted, _, message) = await PostToLicenseServerAsync("trial", new JObject
            {
                ["storeUrl"] = await GetStoreUrlAsync(),
                ["product"] = PluginLog.SystemName
            });

            // A refusal records the server's message, or the HTTP status text, and leaves the
            // trial start unchanged.
            if (!accepted)
            {
                _errors.Add(message);
                return false;
            }

            // Acceptance restarts the trial from now, in both the cache and the stored setting, so
            // a full TrialDays period begins.
            _trialStart = DateTime.UtcNow;
            await _settingService.SetSettingAsync(TrialStartKey, _trialStart.Value.ToString("o", CultureInfo.InvariantCulture));

            return true;
        }
        catch (HttpRequestException ex)
        {
            _errors.Add(ex.Message);
            return false;
        }
    }

    public bool HasErrors() => _errors.Count > 0;

    /// <summary>
    /// Returns the live list, not a copy, so later calls on this instance change what the caller
    /// holds.
    /// </summary>
    public IList<string> GetErrors() => _errors;

    /// <summary>
    /// Empty when registered; otherwise one line about the trial or the refused serial number.
    /// </summary>
    public async Task<string> GetMessageAboutLicenceAsync()
    {
        var status = await GetLicenseStatusAsync();

        // Registered gives an empty string, TrialExpired its own text, and BadSerialNumber the
        // stored server message. Every other status, including Unregistered and other refused
        // states, shows the trial end date.
        return status switch
        {
            LicenseStatus.Registered => string.Empty,
            LicenseStatus.TrialExpired => await _localizationService.GetResourceAsync(Constants.R.Main + "Licence.TrialExpired"),
            LicenseStatus.BadSerialNumber => string.Format(await _localizationService.GetResourceAsync(Constants.R.Main + "Licence.BadSerialNumber"), GetAnswer()?.Message),
            _ => string.Format(await _localizationService.GetResourceAsync(Constants.R.Main + "Licence.TrialEnds"), GetTrialPeriodEnd())
        };
    }

    #endregion
}
