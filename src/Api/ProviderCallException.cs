namespace MelveVo.Plugin.Misc.AIPictureEnhancer.Api;

/// <summary>Represents the provider call exception</summary>
public class ProviderCallException : Exception
{
    public ProviderCallException(string message, int statusCode = 0, Exception innerException = null)
        : base(message, innerException)
    {
        StatusCode = statusCode;
    }

    /// <summary>Gets the HTTP status code returned by the provider, if any</summary>
    public int StatusCode { get; }
}
