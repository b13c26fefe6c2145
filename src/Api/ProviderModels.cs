/*
 * Carries data into and out of a provider: the request holds the source image bytes with their
 * type, name, size and transparency flag, and the result reports either output bytes or a failure
 * message with an optional HTTP status.
 */
namespace MelveVo.Plugin.Misc.AIPictureEnhancer.Api;

public class ProviderRequest
{
    /// <summary>Исходные байты.</summary>
    public byte[] Data { get; set; }

    /// <summary>MIME-тип.</summary>
    public string MimeType { get; set; }

    /// <summary>Имя файла.</summary>
    public string FileName { get; set; }

    /// <summary>Ширина.</summary>
    public int Width { get; set; }

    /// <summary>Высота.</summary>
    public int Height { get; set; }

    /// <summary>Есть ли прозрачность.</summary>
    public bool HasTransparency { get; set; }
}

public class ProviderResult
{
    /// <summary>Результат успешный.</summary>
    public bool Success { get; set; }

    /// <summary>Готовые байты.</summary>
    public byte[] Data { get; set; }

    /// <summary>Сообщение.</summary>
    public string Message { get; set; }

    /// <summary>HTTP-код.</summary>
    public int StatusCode { get; set; }

    /// <summary>Создать ошибку.</summary>
    public static ProviderResult Error(string message, int statusCode = 0)
        => new() { Success = false, Message = message, StatusCode = statusCode };

    /// <summary>Создать успешный результат.</summary>
    public static ProviderResult Ok(byte[] data, string message = null)
        => new() { Success = true, Data = data, Message = message };
}
