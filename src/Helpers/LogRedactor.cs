using System;
using System.Text.RegularExpressions;

namespace MelveVo.Plugin.Misc.AIPictureEnhancer.Helpers;

/// <summary>
/// Strips secrets out of log text before it is written.
///
/// Why: the provider can echo the request in an error body, so a raw HTTP message must be
/// scrubbed or the plugin would leak credentials into the log. A signed storage URL is
/// equally sensitive — it lets anyone fetch the image until it expires.
/// </summary>
public static class LogRedactor
{
    private static readonly Regex _queryValue = new Regex(
        @"(?<name>[?&](X-Amz-Signature|X-Amz-Credential|X-Amz-Security-Token|token|key|api_key|signature|sig)=)[^&#\s]+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex _longToken = new Regex(
        @"\b(?:rk_|sk_|pk_|key_)[A-Za-z0-9_\-]{12,}",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static string Redact(string text, string apiKey = null)
    {
        if (string.IsNullOrEmpty(text))
            return text ?? string.Empty;

        var result = text;

        if (!string.IsNullOrWhiteSpace(apiKey) && apiKey.Length >= 4)
            result = result.Replace(apiKey, "[redacted-api-key]", StringComparison.Ordinal);

        result = _longToken.Replace(result, "[redacted-api-key]");
        result = _queryValue.Replace(result, "${name}[redacted]");

        return result;
    }
}
