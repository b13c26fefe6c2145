using System.Security.Cryptography;
using System.Text;

namespace MelveVo.Plugin.Misc.AIPictureEnhancer.Helpers;

// SHA-256-hashes als lowercase hex zonder prefix.
public static class HashHelper
{
    public static string Sha256Hex(byte[]? data)
    {
        if (data is null)
        {
            return String.Empty;
        }

        return Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
    }

    public static string Sha256Hex(string text)
    {
        return Sha256Hex(Encoding.UTF8.GetBytes(text ?? string.Empty));
    }

    // Vergelijkt twee hashes; null of leeg geldt als ongelijk.
    public static bool AreEqual(string first, string second)
    {
        return !String.IsNullOrEmpty(first)
            && !String.IsNullOrEmpty(second)
            && String.Equals(first, second, StringComparison.OrdinalIgnoreCase);
    }

    // Verkort een hash tot de eerste tekens (voor loggen en overzichten).
    public static string Short(string hash, int length = 12)
    {
        if (string.IsNullOrEmpty(hash))
        {
            return string.Empty;
        }

        return hash.Length > length ? hash.Substring(0, length) : hash;
    }

    // Verwerkingsparameter-hash: samengevoegd uit bewerking, provider, endpoint,
    // model, genormaliseerde verwerkingsparameters, doelformaat en kwaliteiten.
    public static string ParameterHash(
        int operation,
        string provider,
        string? endpoint,
        string model,
        string normalizedParameters,
        int targetWidth,
        int targetHeight,
        int jpegQuality,
        int webpQuality)
    {
        const string parameterHashSeparator = "\n";
        var payload = String.Join(parameterHashSeparator,
            operation,
            provider ?? string.Empty,
            endpoint ?? String.Empty,
            (model ?? String.Empty).Trim().ToLowerInvariant(),
            normalizedParameters ?? string.Empty,
            targetWidth,
            targetHeight,
            jpegQuality,
            webpQuality);

        return Sha256Hex(payload);
    }
}
