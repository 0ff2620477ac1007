/*
 * These tests drive Backend and Checks end to end, the way MainWindow uses them. Each test
 * instance gets a fresh temp folder. The constructor points XDG_DATA_HOME and VOZVRAT_STUB_STATE
 * into that folder, and Dispose deletes it. Plug marks an iPhone as connected by writing its
 * app-list file, and Login signs in through the bundled ipatool. Parallel runs are disabled
 * because those environment variables are process-wide, so tests running together would share each
 * other's folders.
 */
using System.Diagnostics;
using System.IO.Compression;
using Vozvrat;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Vozvrat.Tests;

/// <summary>
/// Drives Backend and Checks as MainWindow does, against the stand-ins the build ships in tools/.
/// Each test has its own data folder and stand-in state.
/// </summary>
public sealed class BackendTests : IDisposable
{
    /// <summary>
    /// UDID used as the file name under stubs/iphones, so Plug(Phone) makes this device visible to
    /// Backend.
    /// </summary>
    const string Phone = "00008101-000A1B2C3D4E5F60";
    /// <summary>
    /// App Store ID that InstallFromCatalog gives to both Download and RequireIdentity, so the
    /// downloaded IPA must report this same ID.
    /// </summary>
    const string TBank = "1470135101";
    /// <summary>
    /// xUnit builds a new instance for every test, so each test creates and later removes its own
    /// folder.
    /// </summary>
    readonly string temp = Directory.CreateTempSubdirectory("vozvrat-").FullName;

    public BackendTests()
    {
        // On Linux, .NET takes LocalApplicationData from XDG_DATA_HOME, so Backend's state,
        // including Downloads and history, lands under temp/data. The folder is created first
        // because .NET returns an empty path for a folder that does not exist.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(temp, "data")).FullName);
        // Only the path is set here; Plug creates the folders beneath it when a test needs a
        // device.
        Environment.SetEnvironmentVariable("VOZVRAT_STUB_STATE", Path.Combine(temp, "stubs"));
    }

    public void Dispose() => Directory.Delete(temp, true);

    /// <summary>
    /// Writes "[]", an empty installed-app list. The path is returned so a test can later rewrite
    /// the list, as MyAppsAfterRestart does.
    /// </summary>
    string Plug(string udid)
    {
        var path = Path.Combine(temp, "stubs", "iphones", udid);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "[]");
        return path;
    }

    static void Login()
    {
        // Runs the bundled ipatool from the test output folder with stdin redirected, so the
        // credentials can be typed in.
        var psi = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "tools", "ipatool.exe"), "auth login") { RedirectStandardInput = true, RedirectStandardOutput = true };
        using var p = Process.Start(psi)!;
        p.StandardInput.Write("user@example.com\nsecret\n");
        // Closing stdin ends the input after the email and password lines.
        p.StandardInput.Close();
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
    }

    /// <summary>
    /// An IPA of the user's own: Info.plist only, no iTunesMetadata.plist.
    /// </summary>
    string OwnIpa(string bundle, string build)
    {
        // The archive has only Payload/Own.app/Info.plist and no store metadata, so Metadata
        // returns a null appStoreID.
        var path = Path.Combine(temp, bundle + ".ipa");
        // The using declarations dispose in reverse order at method end: the writer flushes its
        // entry before the archive is closed and the file is complete.
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        using var writer = new StreamWriter(zip.CreateEntry("Payload/Own.app/Info.plist").Open());
        writer.Write($"<?xml version=\"1.0\" encoding=\"UTF-8\"?><plist version=\"1.0\"><dict><key>CFBundleIdentifier</key><string>{bundle}</string><key>CFBundleVersion</key><string>{build}</string><key>CFBundleName</key><string>{bundle}</string></dict></plist>");
        return path;
    }

    async Task InstallOwn(Backend backend, string device, string bundle, string build)
    {
        var path = OwnIpa(bundle, build);
        // Install needs the IpaInfo, so Metadata is read first.
        await backend.Install(path, device, await backend.Metadata(path), _ => { });
    }

    [Fact]
    public async Task InstallFromCatalog()
    {
        Login();
        Plug(Phone);
        var backend = new Backend();
        var file = await backend.Download(TBank, _ => { }, default);
        var info = await backend.Metadata(file);
        Checks.RequireIdentity(info, TBank);
        await backend.Install(file, Phone, info, _ => { });
        // A successful install leaves exactly one history record.
        Assert.Equal("Установлено", backend.History.Single().Status);
        Assert.True(Checks.Contains(await backend.Apps(Phone), info, true));
        var progress = new List<string>();
        // A second Download of the same ID returns the same file and reports no progress, so the
        // file already on disk is reused.
        Assert.Equal(file, await backend.Download(TBank, progress.Add, default));
        Assert.Empty(progress);
    }

    [Fact]
    public async Task InstallOwnIpa()
    {
        Plug(Phone);
        var backend = new Backend();
        var path = OwnIpa("com.example.own", "42");
        var info = await backend.Metadata(path);
        Assert.Null(info.appStoreID);
        await backend.Install(path, Phone, info, _ => { });
        Assert.Equal("Установлено", backend.History.Single().Status);
    }

    [Fact]
    public async Task CheckResultSettlesPendingInstall()
    {
        Plug(Phone);
        var backend = new Backend();
        var path = OwnIpa("com.example.own", "42");
        var info = await backend.Metadata(path);
        var garbage = Path.Combine(temp, "broken.ipa");
        File.WriteAllText(garbage, "not a zip");
        // The failed install of a non-zip file leaves Pending set, and the next Install is refused
        // until that result is checked.
        await Assert.ThrowsAsync<ToolFailure>(() => backend.Install(garbage, Phone, info, _ => { }));
        Assert.NotNull(backend.Pending);
        var refused = await Assert.ThrowsAsync<ToolFailure>(() => backend.Install(path, Phone, info, _ => { }));
        Assert.Equal("Сначала проверьте результат предыдущей установки.", refused.Message);
        // Installs the app straight through the ios tool, so the device list now contains it.
        await backend.Run("ios", new[] { "--udid=" + Phone, "install", "--path=" + path });
        // Reconcile finds the app on the device and clears Pending. The existing history record
        // becomes installed, so no second record is added.
        await backend.Reconcile(Phone);
        Assert.Null(backend.Pending);
        Assert.Equal("Установлено", backend.History.Single().Status);
    }

    [Fact]
    public async Task MyAppsAfterRestart()
    {
        var phone = Plug(Phone);
        Plug("other-iphone");
        var backend = new Backend();
        await InstallOwn(backend, Phone, "com.example.kept", "7");
        await InstallOwn(backend, Phone, "com.example.removed", "8");
        await InstallOwn(backend, "other-iphone", "com.example.elsewhere", "9");
        // The device now lists only com.example.kept build 7, so com.example.removed counts as
        // missing.
        File.WriteAllText(phone, "[{\"CFBundleIdentifier\": \"com.example.kept\", \"CFBundleVersion\": \"7\"}]");
        // A new Backend reads the saved history, as after a restart. The app installed to
        // other-iphone is reported as belonging to another device.
        var status = await new Backend().MyAppsStatus(Phone);
        Assert.Contains("com.example.kept\nНа iPhone: сборка 7", status);
        Assert.Contains("com.example.removed\nПри проверке не найдено на iPhone", status);
        Assert.Contains("com.example.elsewhere\nПодключён другой iPhone", status);
    }

    [Fact]
    public async Task AppleIdLoginAndLogout()
    {
        var backend = new Backend();
        Assert.False(await backend.AppleStatus());
        Login();
        Assert.True(await backend.AppleStatus());
        await backend.AppleLogout();
        Assert.False(await backend.AppleStatus());
    }

    [Fact]
    public async Task DevicesListsPluggedIPhones()
    {
        var backend = new Backend();
        Assert.Empty(await backend.Devices());
        Plug(Phone);
        Plug("other-iphone");
        // Both plugged UDIDs are expected, in this order.
        Assert.Equal(new[] { Phone, "other-iphone" }, await backend.Devices());
    }

    [Fact]
    public void StartVerifiesBundledTools()
    {
        var backend = new Backend();
        backend.VerifyTools();
        var copy = Path.Combine(temp, "ipatool.exe");
        File.Copy(backend.Tool("ipatool"), copy);
        File.AppendAllText(copy, "\n");
        // Appending one byte changes the file's hash, so checking it against the recorded ipatool
        // hash fails.
        var changed = Assert.Throws<ToolFailure>(() => Checks.VerifyTool(copy, BundledToolHashes.Values["ipatool.exe"]));
        Assert.StartsWith("Компонент программы изменён", changed.Message);
    }

    [Fact]
    public void CatalogSearchAndOfficialLinks()
    {
        var backend = new Backend();
        Assert.Equal(new[] { "tbank" }, backend.Catalog.Where(a => Checks.Matches(a, "Тинькофф")).Select(a => a.id));
        Assert.Equal(new[] { "sber2" }, backend.Catalog.Where(a => Checks.Matches(a, "сбер банк")).Select(a => a.id));
        Assert.All(backend.Catalog, a => Assert.True(Checks.Matches(a, "")));
        Assert.NotNull(backend.Official("tbank"));
        Assert.Null(backend.Official("alfa"));
    }

    [Fact]
    public async Task RunMapsToolFailures()
    {
        var backend = new Backend();
        // Without a login, Download fails with the Apple ID message.
        var noAccount = await Assert.ThrowsAsync<ToolFailure>(() => backend.Download(TBank, _ => { }, default));
        Assert.Equal("Войдите в Apple ID и повторите попытку.", noAccount.Message);
        Login();
        var progress = new List<string>();
        await backend.Download("1661491122", progress.Add, default);
        Assert.Equal("Соединение прервалось. Повторяем загрузку…", progress.Last());
        var dropped = await Assert.ThrowsAsync<ToolFailure>(() => backend.Download("1625409310", _ => { }, default));
        Assert.Equal("Соединение прервалось.", dropped.Message);
        var unlicensed = await Assert.ThrowsAsync<ToolFailure>(() => backend.Download("123", _ => { }, default));
        Assert.StartsWith("Apple не предоставила файл или лицензию", unlicensed.Message);
        // Only the retried download left an IPA; the failed downloads leave none in Downloads.
        Assert.Single(Directory.GetFiles(Path.Combine(backend.State, "Downloads"), "*.ipa"));
    }

    [Fact]
    public async Task DownloadChecksIdentityAndID()
    {
        Login();
        var backend = new Backend();
        var file = await backend.Download(TBank, _ => { }, default);
        // The TBank IPA and its .sha256 are copied under another ID's name, so Download finds a
        // file whose identity does not match that ID.
        File.Copy(file, Path.Combine(backend.State, "Downloads", "1661492237.ipa"));
        File.Copy(file + ".sha256", Path.Combine(backend.State, "Downloads", "1661492237.ipa.sha256"));
        var other = await Assert.ThrowsAsync<ToolFailure>(() => backend.Download("1661492237", _ => { }, default));
        Assert.StartsWith("IPA не соответствует", other.Message);
        // An ID with a non-digit character is rejected.
        var bad = await Assert.ThrowsAsync<ToolFailure>(() => backend.Download("12a", _ => { }, default));
        Assert.Equal("Некорректный App Store ID.", bad.Message);
    }

    [Fact]
    public async Task InstallToUnpluggedIPhoneIsRefused()
    {
        var backend = new Backend();
        var path = OwnIpa("com.example.own", "42");
        // No Plug call was made, so the device is absent. The refusal happens before anything is
        // written to history.
        var refused = await Assert.ThrowsAsync<ToolFailure>(async () => await backend.Install(path, Phone, await backend.Metadata(path), _ => { }));
        Assert.Equal("Выбранный iPhone отключён.", refused.Message);
        Assert.Empty(backend.History);
    }

    [Fact]
    public void ParseAppsReadsOnlyAValidList()
    {
        // The JSON array is found among other output lines.
        var apps = Checks.ParseApps("connecting\n[{\"CFBundleIdentifier\":\"a.b\",\"CFBundleVersion\":\"1\"}]\ndone");
        Assert.Equal("a.b", apps.Single().GetProperty("CFBundleIdentifier").GetString());
        // An entry lacking CFBundleVersion is rejected as malformed, while output with no list at
        // all gets a different error.
        var malformed = Assert.Throws<ToolFailure>(() => Checks.ParseApps("[{\"CFBundleIdentifier\":\"a.b\"}]"));
        Assert.StartsWith("Некорректный список", malformed.Message);
        var none = Assert.Throws<ToolFailure>(() => Checks.ParseApps("device locked\n"));
        Assert.StartsWith("Не удалось прочитать", none.Message);
    }

    [Fact]
    public void TransientYieldsToPermanentMarkers()
    {
        Assert.True(Checks.Transient("read tcp: Connection reset by peer"));
        // A permanent marker such as "license required" makes the message non-transient, even when
        // it also contains a connection-reset phrase.
        Assert.False(Checks.Transient("license required; connection reset by peer"));
    }
}
