using System.Text;
using Nop.Core;

namespace MelveVo.Plugin.Misc.AIPictureEnhancer.Logger;

/// <summary>
/// Writes the plugin's log file under the host's App_Data folder.
/// </summary>
public class ZENDATRALogger
{
    #region Fields

    private static readonly SemaphoreSlim _fileLock = new(1, 1);

    private readonly bool _enabled;
    private readonly string _logFilePath;

    #endregion

    #region Ctor

    public ZENDATRALogger(bool enabled)
    {
        _enabled = enabled;
        _logFilePath = CommonHelper.DefaultFileProvider.MapPath($"~/App_Data/{PluginLog.Folder}.log");
    }

    #endregion

    #region Methods

    public string GetLogFilePath() => _logFilePath;

    /// <summary>
    /// Appends a line with the UTC time.
    /// </summary>
    public async Task LogMessageAsync(string message)
    {
        if (!_enabled)
            return;

        await _fileLock.WaitAsync();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_logFilePath)!);
            await File.AppendAllTextAsync(_logFilePath, $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}", Encoding.UTF8);
        }
        finally
        {
            _fileLock.Release();
        }
    }

    public void ClearLogFile()
    {
        _fileLock.Wait();
        try
        {
            File.Delete(_logFilePath);
        }
        finally
        {
            _fileLock.Release();
        }
    }

    /// <summary>
    /// The log file's content, null when there is no log file yet.
    /// </summary>
    public async Task<byte[]?> ReadAllBytesAsync()
    {
        await _fileLock.WaitAsync();
        try
        {
            return File.Exists(_logFilePath) ? await File.ReadAllBytesAsync(_logFilePath) : null;
        }
        finally
        {
            _fileLock.Release();
        }
    }

    #endregion
}
