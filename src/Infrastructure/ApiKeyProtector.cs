using Nop.Core;
using Nop.Services.Security;

namespace MelveVo.Plugin.Misc.AIPictureEnhancer.Infrastructure;

// De waarden die ApiKeyProtector.GetKeyState teruggeeft.
public static class KeyState
{
    public const int NotSet = 0;
    public const int Readable = 1;
    public const int Broken = 2;
}

// Bewaart API-keys versleuteld via de versleutelingsdienst van nopCommerce.
public class ApiKeyProtector
{
    private readonly IEncryptionService _encryptionService;

    public ApiKeyProtector(IEncryptionService encryptionService)
    {
        _encryptionService = encryptionService;
    }

    public string Encrypt(string plainText)
    {
        if (string.IsNullOrWhiteSpace(plainText))
        {
            return string.Empty;
        }

        return _encryptionService.EncryptText(plainText.Trim());
    }

    public bool TryDecrypt(string cipherText, out string plainText)
    {
        plainText = string.Empty;
        if (string.IsNullOrEmpty(cipherText))
        {
            return true;
        }

        try
        {
            plainText = _encryptionService.DecryptText(cipherText) ?? string.Empty;
            // Valse positieven vangen: een verkeerde sleutel kan soms zonder fout
            // "ontsleutelen", maar levert dan control-tekens op. Een echte API-key
            // heeft die niet, dus die gelden als onleesbaar.
            foreach (char c in plainText)
            {
                if (char.IsControl(c))
                {
                    plainText = string.Empty;
                    return false;
                }
            }

            return !string.IsNullOrWhiteSpace(plainText);
        }
        catch (Exception)
        {
            // Versleuteld met een andere sleutel (bv. na het kopieren van de
            // database naar een andere server) — dan niet crashen, maar melden.
            plainText = string.Empty;
            return false;
        }
    }

    // Toegepast formaat: 0 = nog niet ingesteld, 1 = ok, 2 = onleesbaar.
    public int GetKeyState(string cipherText)
    {
        if (string.IsNullOrEmpty(cipherText))
        {
            return KeyState.NotSet;
        }

        return TryDecrypt(cipherText, out _) ? KeyState.Readable : KeyState.Broken;
    }
}
