// Stands in for nopCommerce's Nop.Services.Security IPermissionService, StandardPermission and IEncryptionService (AES-GCM keyed from the host's "EncryptionKey").
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Configuration;
using Nop.Core;

namespace Nop.Services.Security;

/// <summary>
/// Standard permission system names
/// </summary>
public static class StandardPermission
{
    public static class Catalog
    {
        public const string PRODUCTS_CREATE_EDIT_DELETE = "Catalog.ProductsCreateEditDelete";
    }

    public static class Configuration
    {
        public const string MANAGE_PLUGINS = "Configuration.ManagePlugins";
    }
}

/// <summary>
/// Permission service interface
/// </summary>
public interface IPermissionService
{
    /// <summary>
    /// Authorize the current customer for the permission
    /// </summary>
    Task<bool> AuthorizeAsync(string permissionSystemName);
}

/// <summary>
/// Checks the permissions granted to the current customer
/// </summary>
public class PermissionService(IWorkContext workContext) : IPermissionService
{
    private readonly IWorkContext _workContext = workContext;

    public async Task<bool> AuthorizeAsync(string permissionSystemName)
    {
        if (string.IsNullOrEmpty(permissionSystemName))
            return false;

        var customer = await _workContext.GetCurrentCustomerAsync();

        return customer?.PermissionSystemNames?.Contains(permissionSystemName, StringComparer.OrdinalIgnoreCase) == true;
    }
}

/// <summary>
/// Encryption service
/// </summary>
public interface IEncryptionService
{
    /// <summary>
    /// Encrypt text
    /// </summary>
    string EncryptText(string plainText, string encryptionPrivateKey = "");

    /// <summary>
    /// Decrypt text (throws when the text was encrypted with another key)
    /// </summary>
    string DecryptText(string cipherText, string encryptionPrivateKey = "");
}

/// <summary>
/// AES-GCM with a key derived from "EncryptionKey" in the host's configuration; the output is base64(nonce | tag | cipher)
/// </summary>
public class EncryptionService(IConfiguration configuration) : IEncryptionService
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private readonly IConfiguration _configuration = configuration;

    private byte[] GetKey(string encryptionPrivateKey)
    {
        var key = string.IsNullOrEmpty(encryptionPrivateKey) ? _configuration["EncryptionKey"] : encryptionPrivateKey;
        if (string.IsNullOrEmpty(key))
            throw new InvalidOperationException("No EncryptionKey is configured.");

        return SHA256.HashData(Encoding.UTF8.GetBytes(key));
    }

    public string EncryptText(string plainText, string encryptionPrivateKey = "")
    {
        if (string.IsNullOrEmpty(plainText))
            return plainText;

        var plain = Encoding.UTF8.GetBytes(plainText);
        var output = new byte[NonceSize + TagSize + plain.Length];
        var nonce = output.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);

        using var aes = new AesGcm(GetKey(encryptionPrivateKey), TagSize);
        aes.Encrypt(nonce, plain, output.AsSpan(NonceSize + TagSize), output.AsSpan(NonceSize, TagSize));

        return Convert.ToBase64String(output);
    }

    public string DecryptText(string cipherText, string encryptionPrivateKey = "")
    {
        if (string.IsNullOrEmpty(cipherText))
            return cipherText;

        var input = Convert.FromBase64String(cipherText);
        if (input.Length < NonceSize + TagSize)
            throw new CryptographicException("The cipher text is too short.");

        var plain = new byte[input.Length - NonceSize - TagSize];
        using var aes = new AesGcm(GetKey(encryptionPrivateKey), TagSize);
        aes.Decrypt(input.AsSpan(0, NonceSize), input.AsSpan(NonceSize + TagSize), input.AsSpan(NonceSize, TagSize), plain);

        return Encoding.UTF8.GetString(plain);
    }
}
