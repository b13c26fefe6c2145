using MelveVo.Plugin.Misc.AIPictureEnhancer.Domain;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Infrastructure;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Services;
using Microsoft.Extensions.Configuration;
using Nop.Core.Domain.Media;
using Nop.Core.Infrastructure;
using Nop.Services.Security;

namespace MelveVo.Plugin.Misc.AIPictureEnhancer.Tests;

/// <summary>
/// Where previews and backups are kept, and how the stored API keys are read back.
/// </summary>
public class StoreTests : IDisposable
{
    private readonly string _dataPath = Directory.CreateTempSubdirectory("aipe-store-").FullName;
    private readonly PictureFileStore _store;

    public StoreTests()
    {
        _store = new PictureFileStore(new NopFileProvider(_dataPath, _dataPath), new MediaSettings());
    }

    public void Dispose() => Directory.Delete(_dataPath, true);

    [Fact]
    public async Task Files_AreNamedByPictureAndSourceHashAndTheLatestPreviewWins()
    {
        await _store.SavePreviewAsync(7, "0123abcd", ImageFormat.Png, [1, 2, 3]);
        Assert.True(await _store.SaveBackupAsync(7, ImageFormat.Jpeg, [4, 5]));
        // The first backup is the original: a second one does not replace it.
        Assert.False(await _store.SaveBackupAsync(7, ImageFormat.Jpeg, [6]));

        var backup = _store.FindBackup(7);
        Assert.Equal(Path.Combine(_store.BackupFolder, "7.jpg"), backup.Path);
        Assert.Equal(new byte[] { 4, 5 }, File.ReadAllBytes(backup.Path));
        Assert.Equal(7, Assert.Single(_store.GetBackups()).Key);

        var preview = _store.FindPreview(7);
        Assert.Equal((Path.Combine(_store.PreviewFolder, "7_0123abcd.png"), "0123abcd"), (preview.Path, preview.SourceHash));

        // Two previews of one picture (a new one written while an old one lingers): the newest counts;
        // a half-written temporary file and other files are no previews.
        var newer = Path.Combine(_store.PreviewFolder, "7_89abcdef.webp");
        File.WriteAllBytes(newer, [9]);
        File.SetLastWriteTimeUtc(newer, DateTime.UtcNow.AddMinutes(5));
        File.WriteAllBytes(Path.Combine(_store.PreviewFolder, "8_00000000.png.tmp"), [0]);
        File.WriteAllBytes(Path.Combine(_store.PreviewFolder, "notes.txt"), [0]);
        Assert.Equal("89abcdef", _store.FindPreview(7).SourceHash);
        Assert.Equal("89abcdef", Assert.Single(_store.GetPreviews()).Value.SourceHash);

        // Saving a preview replaces all earlier ones.
        await _store.SavePreviewAsync(7, "fedcba98", ImageFormat.Jpeg, [1]);
        Assert.Equal("7_fedcba98.jpg", Path.GetFileName(Assert.Single(Directory.GetFiles(_store.PreviewFolder, "7_*"))));

        _store.DeletePreview(7);
        _store.DeleteBackup(7);
        Assert.Null(_store.FindPreview(7));
        Assert.Null(_store.FindBackup(7));
    }

    [Fact]
    public void ApiKey_EncryptedUnderAnotherKeyIsReportedUnreadable()
    {
        static ApiKeyProtector Protector(string key) => new(new EncryptionService(
            new ConfigurationBuilder().AddInMemoryCollection([new("EncryptionKey", key)]).Build()));

        var here = Protector("key-of-this-store");
        var cipher = here.Encrypt("  sk-live-123  ");

        Assert.True(here.TryDecrypt(cipher, out var plain));
        Assert.Equal("sk-live-123", plain);
        Assert.Equal(KeyState.Readable, here.GetKeyState(cipher));

        // The database copied to a server with another encryption key.
        var elsewhere = Protector("key-of-another-store");
        Assert.False(elsewhere.TryDecrypt(cipher, out plain));
        Assert.Equal(string.Empty, plain);
        Assert.Equal(KeyState.Broken, elsewhere.GetKeyState(cipher));
        Assert.Equal(KeyState.NotSet, elsewhere.GetKeyState(string.Empty));
    }
}
