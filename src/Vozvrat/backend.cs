/*
 * Fetches App Store packages with bundled command-line tools, installs them on a connected iPhone
 * and keeps a local history of each install. Every external call goes through Run, which checks
 * the tool against its bundled hash, enforces a timeout and turns failures into ToolFailure
 * messages. Downloads are cached per App Store ID with a SHA-256 sidecar file and are checked
 * against package metadata before reuse. An install first saves a record with the pending status,
 * then runs the tool, and Reconcile compares the device's app list with that record and rewrites
 * its status, so at most one unresolved install exists at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Vozvrat;

public sealed class Backend
{
    public List<CatalogApp> Catalog { get; }
    public List<InstallRecord> History { get; private set; } = new();
    /// <summary>
    /// Latest record still carrying the unknown-result status; Install refuses to start while one
    /// exists, and Reconcile is the only method that changes it.
    /// </summary>
    public InstallRecord? Pending => History.LastOrDefault(x => x.Status == "Результат неизвестен");
    public string Root { get; } = AppContext.BaseDirectory;
    public string State { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Vozvrat");
    public Backend()
    {
        Directory.CreateDirectory(State);
        Directory.CreateDirectory(Path.Combine(State, "Downloads"));
        // The catalog is read without any check, so a missing or malformed file makes the
        // constructor throw.
        Catalog = JsonSerializer.Deserialize<List<CatalogApp>>(File.ReadAllText(Path.Combine(Root, "assets", "catalog.json")))!;
        var history = Path.Combine(State, "history.json");
        // A missing history file leaves History empty. An unreadable one stops construction
        // instead, because continuing with an empty list would let the next Save overwrite the old
        // file.
        if (File.Exists(history))
            try { History = JsonSerializer.Deserialize<List<InstallRecord>>(File.ReadAllText(history)) ?? new(); }
            catch { throw new ToolFailure("Не удалось прочитать историю. Сохраните папку данных и обратитесь в поддержку.", false); }
    }
    public string Tool(string name)
        => Path.Combine(Root, "tools", name + ".exe");
    public void VerifyTool(string name)
    {
        // Tool names absent from BundledToolHashes are rejected before any file is touched; the
        // hash comparison itself is done by Checks.VerifyTool.
        if (!BundledToolHashes.Values.TryGetValue(name + ".exe", out var hash))
            throw new ToolFailure("Неизвестный компонент программы.", false);
        Checks.VerifyTool(Tool(name), hash);
    }
    public void VerifyTools()
    { foreach (var name in new[] { "ipatool", "ios", "ipa-info" }) VerifyTool(name); }
    public async Task<string> Run(string name, IEnumerable<string> args, int seconds = 60, CancellationToken cancellation = default)
    {
        cancellation.ThrowIfCancellationRequested();
        // Hashing the executable blocks, so it runs on the thread pool.
        await Task.Run(() => VerifyTool(name), cancellation);
        cancellation.ThrowIfCancellationRequested();
        var psi = new System.Diagnostics.ProcessStartInfo(Tool(name)) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
        foreach (var arg in args) psi.ArgumentList.Add(arg);
        using var p = System.Diagnostics.Process.Start(psi) ?? throw new ToolFailure("Не удалось запустить компонент программы.", false);
        // With stdin closed, a tool that prompts for input reads end-of-file instead of hanging
        // until the timeout.
        p.StandardInput.Close();
        // Both pipes are drained before waiting, so a tool that fills one of them cannot stall its
        // own exit.
        var output = p.StandardOutput.ReadToEndAsync();
        var error = p.StandardError.ReadToEndAsync();
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // The linked token fires on caller cancellation or after the given seconds, for example
        // 900 for downloads and installs.
        limit.CancelAfter(TimeSpan.FromSeconds(seconds));
        try { await p.WaitForExitAsync(limit.Token); }
        catch (OperationCanceledException)
        {
            // The whole process tree is killed and awaited; errors here are ignored because a
            // failure is reported anyway.
            try { p.Kill(true); await p.WaitForExitAsync(); } catch { }
            // The caller's own token tells a user cancellation apart from a timeout.
            throw new ToolFailure(cancellation.IsCancellationRequested ? "Загрузка отменена." : "Время ожидания истекло. Проверьте подключение.", false);
        }
        var text = await output + "\n" + await error;
        if (p.ExitCode != 0)
        {
            // Checks run in order and the first match wins, so output judged transient stays
            // retryable even if it also contains "login".
            var lower = text.ToLowerInvariant();
            if (Checks.Transient(text)) throw new ToolFailure("Соединение прервалось.", true);
            if (lower.Contains("license") || lower.Contains("purchase") || lower.Contains("temporarily unavailable")) throw new ToolFailure("Apple не предоставила файл или лицензию. Попробуйте другой вариант приложения либо официальный способ установки.", false);
            if (lower.Contains("lockdown") || lower.Contains("trust") || lower.Contains("pair")) throw new ToolFailure("Разблокируйте iPhone и подтвердите «Доверять» этому компьютеру.", false);
            if (lower.Contains("keychain") || lower.Contains("auth") || lower.Contains("login")) throw new ToolFailure("Войдите в Apple ID и повторите попытку.", false);
            throw new ToolFailure("Операция не завершилась. Проверьте драйвер Apple, кабель и доступность приложения.", false);
        }
        return text;
    }
    public async Task<string[]> Devices()
    {
        // Lines that are not JSON are skipped. The first line with deviceList returns, even when
        // its array is empty.
        foreach (var line in (await Run("ios", new[] { "list" })).Split('\n'))
            try
            {
                using var document = JsonDocument.Parse(line);
                if (document.RootElement.TryGetProperty("deviceList", out var devices))
                    return devices.EnumerateArray().Select(i => i.GetString()!).ToArray();
            }
            catch (JsonException) { }
        throw new ToolFailure("Не удалось обнаружить iPhone. Установите Apple Devices, разблокируйте телефон и подтвердите доверие.", false);
    }
    public async Task<bool> AppleStatus()
    {
        try
        {
            // Any ToolFailure, including a timeout, is reported as signed out rather than thrown.
            var lines = (await Run("ipatool", new[] { "--non-interactive", "--format", "json", "auth", "info" })).Split('\n');
            return lines.Any(line =>
            {
                try { using var d = JsonDocument.Parse(line); return d.RootElement.TryGetProperty("success", out var p) && p.ValueKind == JsonValueKind.True; }
                catch { return false; }
            });
        }
        catch (ToolFailure) { return false; }
    }
    public async Task<bool> AppleLogin()
    {
        if (!OperatingSystem.IsWindows()) throw new ToolFailure("Вход этой сборки проверяется на Windows.", false);
        await Task.Run(() => VerifyTool("ipatool"));
        // Shell execution gives the tool its own window so the user can type credentials. Its
        // output cannot be redirected, so the result is read back through AppleStatus.
        var psi = new System.Diagnostics.ProcessStartInfo(Tool("ipatool")) { UseShellExecute = true, WorkingDirectory = State };
        foreach (var arg in new[] { "auth", "login" }) psi.ArgumentList.Add(arg);
        using var p = System.Diagnostics.Process.Start(psi) ?? throw new ToolFailure("Не удалось открыть вход Apple ID.", false);
        // A fixed five-minute limit that no caller token can cancel.
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(5));
        try { await p.WaitForExitAsync(timeout.Token); }
        catch (OperationCanceledException)
        { try { p.Kill(true); } catch { } throw new ToolFailure("Вход не завершён за пять минут. Повторите попытку.", false); }
        return await AppleStatus();
    }
    public async Task<IpaInfo> Metadata(string path)
        => JsonSerializer.Deserialize<IpaInfo>((await Run("ipa-info", new[] { path }, 60)).Trim()) ?? throw new ToolFailure("Некорректный IPA.", false);
    string Cached(string id)
        => Path.Combine(State, "Downloads", id + ".ipa");
    public async Task<string?> CachedVerified(string id)
    {
        // Without the sidecar file the package counts as not cached, even if it exists.
        var path = Cached(id); if (!File.Exists(path) || !File.Exists(path + ".sha256")) return null;
        using var f = File.OpenRead(path);
        var actual = Convert.ToHexString(await SHA256.HashDataAsync(f));
        var expected = await File.ReadAllTextAsync(path + ".sha256");
        // Download writes the digest as uppercase hex; comparing trimmed and case-insensitive also
        // accepts a hand-edited sidecar.
        return actual.Equals(expected.Trim(), StringComparison.OrdinalIgnoreCase) ? path : null;
    }
    public async Task<string> Download(string id, Action<string> progress, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (!Checks.ValidID(id)) throw new ToolFailure("Некорректный App Store ID.", false);
        var cached = await CachedVerified(id);
        if (cached is not null)
        {
            // Even a hash-verified package is checked against the requested ID, so a file for a
            // different app is rejected.
            Checks.RequireIdentity(await Metadata(cached), id);
            token.ThrowIfCancellationRequested();
            return cached;
        }
        // A unique temporary name keeps partial or failed downloads away from the cached path.
        var temporary = Path.Combine(State, "Downloads", Guid.NewGuid().ToString() + ".ipa");
        try
        {
            // At most two attempts are made. Only a retryable failure on the first attempt leads
            // to a retry, after its partial files are deleted; any other failure propagates.
            for (var attempt = 0; attempt < 2; attempt++)
                try
                {
                    progress(attempt == 0 ? "Загружаем приложение из Apple…" : "Соединение прервалось. Повторяем загрузку…");
                    await Run("ipatool", new[] { "--non-interactive", "--format", "json", "download", "--app-id", id, "--purchase", "--output", temporary }, 900, token);
                    break;
                }
                catch (ToolFailure failure) when (failure.Retryable && attempt == 0) { File.Delete(temporary); File.Delete(temporary + ".tmp"); }
            token.ThrowIfCancellationRequested();
            Checks.RequireIdentity(await Metadata(temporary), id);
            string digest;
            using (var f = File.OpenRead(temporary))
                digest = Convert.ToHexString(await SHA256.HashDataAsync(f));
            // The digest is taken after the identity check. The sidecar is written after the move,
            // so a crash in between leaves a package without a sidecar, which CachedVerified
            // treats as absent.
            File.Move(temporary, Cached(id), true);
            await File.WriteAllTextAsync(Cached(id) + ".sha256", digest);
            return Cached(id);
        }
        finally { File.Delete(temporary); File.Delete(temporary + ".tmp"); }
    }
    public async Task<List<JsonElement>> Apps(string device)
        => Checks.ParseApps(await Run("ios", new[] { "--udid=" + device, "apps" }));
    /// <summary>
    /// History stores only the hex SHA-256 of the device identifier; Reconcile and MyAppsStatus
    /// hash the connected device the same way before comparing.
    /// </summary>
    static string DeviceHash(string device)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(device)));
    void Save()
    {
        var path = Path.Combine(State, "history.json");
        // Writing to a side file and then replacing keeps the previous history.json intact if the
        // write is interrupted.
        File.WriteAllText(path + ".new", JsonSerializer.Serialize(History, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(path + ".new", path, true);
    }
    public async Task Install(string file, string device, IpaInfo info, Action<string> progress)
    {
        if (Pending is not null) throw new ToolFailure("Сначала проверьте результат предыдущей установки.", false);
        if (!(await Devices()).Contains(device)) throw new ToolFailure("Выбранный iPhone отключён.", false);
        // The record is saved before the tool runs, so a crash or disconnect mid-install leaves a
        // pending record for Reconcile.
        History.Add(new(info.name, info.bundleID, info.build, DeviceHash(device), "Результат неизвестен", DateTimeOffset.UtcNow));
        Save(); progress("Устанавливаем на iPhone. Не отключайте кабель…");
        // Any failure becomes a message pointing to the result check; the record stays pending.
        try { await Run("ios", new[] { "--udid=" + device, "install", "--path=" + file }, 900); }
        catch { throw new ToolFailure("Команда установки не завершилась. Нажмите «Проверить результат» после подключения iPhone.", false); }
        await Reconcile(device);
    }
    public async Task Reconcile(string device)
    {
        var pending = Pending ?? throw new ToolFailure("Нет незавершённой проверки.", false);
        // Only the device the install targeted can resolve the pending record.
        if (DeviceHash(device) != pending.DeviceHash) throw new ToolFailure("Подключите тот iPhone, на который запускали установку.", false);
        var ok = Checks.Contains(await Apps(device), new IpaInfo(pending.BundleID, pending.Build, pending.Name, "", null), true);
        // Records are replaced with a with-copy. Either outcome leaves the pending status, so a
        // failed check also unblocks the next Install.
        History[History.IndexOf(pending)] = pending with { Status = ok ? "Установлено" : "Нужная версия не обнаружена" };
        Save();
        if (!ok) throw new ToolFailure("iPhone не подтвердил нужную версию. Установка не считается успешной.", false);
    }
    public async Task<string> MyAppsStatus(string device)
    {
        var apps = await Apps(device);
        var hash = DeviceHash(device);
        // Reverse followed by DistinctBy keeps the newest confirmed record per device and bundle:
        // confirmed builds 10 and then 12 of one app on one phone show only 12.
        var own = History.Where(r => r.Status == "Установлено").Reverse().DistinctBy(r => r.DeviceHash + "|" + r.BundleID).ToList();
        if (own.Count == 0) return "Пока нет подтверждённых установок через Возврат.";
        return string.Join("\n\n", own.Select(r =>
        {
            // When nothing matches, FirstOrDefault yields a default JsonElement whose ValueKind is
            // Undefined, which the next check reads as not found.
            var app = apps.FirstOrDefault(a => a.GetProperty("CFBundleIdentifier").GetString() == r.BundleID);
            // Records for another device are not compared with this device's app list.
            var state = r.DeviceHash != hash ? "Подключён другой iPhone"
                : app.ValueKind == JsonValueKind.Undefined ? "При проверке не найдено на iPhone"
                : "На iPhone: сборка " + app.GetProperty("CFBundleVersion").GetString();
            return r.Name + "\n" + state + "\nПри установке: сборка " + r.Build;
        }));
    }
    public async Task AppleLogout() => await Run("ipatool", new[] { "--non-interactive", "--format", "json", "auth", "revoke" });
    public string ApplePrivacy()
        => File.ReadAllText(Path.Combine(Root, "assets", "apple-id-privacy-windows.txt"));
    /// <summary>
    /// Returns the url entry from bank-sources.json for the given ID, or null when the ID has no
    /// entry.
    /// </summary>
    public string? Official(string id)
    {
        using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(Root, "assets", "bank-sources.json")));
        return document.RootElement.TryGetProperty(id, out var item) ? item.GetProperty("url").GetString() : null;
    }
}
