/*
 * Maps Topaz JSON replies through Newtonsoft attributes: the submit reply with its job id and
 * estimate, the polled status reply, the reply holding the result link, and the account credit
 * balance.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.AIPictureEnhancer.Api.Topaz;

public class TopazAsyncResponse
{
    [JsonProperty("process_id")]
    public string ProcessId { get; set; }

    /// <summary>
    /// Nullable so a missing key stays null instead of becoming 0.
    /// </summary>
    [JsonProperty("eta")]
    public double? Eta { get; set; }
}

public class TopazStatusResponse
{
    [JsonProperty("process_id")]
    public string ProcessId { get; set; }

    [JsonProperty("status")]
    public string Status { get; set; }

    [JsonProperty("progress")]
    public double? Progress { get; set; }

    [JsonProperty("credits")]
    public double? Credits { get; set; }
}

public class TopazDownloadResponse
{
    [JsonProperty("download_url")]
    public string DownloadUrl { get; set; }
}

public class TopazCreditBalanceResponse
{
    [JsonProperty("available_credits")]
    public double? AvailableCredits { get; set; }
}
