/*
 * Builds the app's main window: a catalog tab with a search box and a category filter, a side
 * panel for the device, the Apple ID and install actions, and a "Мои приложения" tab with a
 * version check and the operation history. Every button action runs through Work, which uses the
 * busy flag to allow one operation at a time, disables the controls, turns exceptions into dialogs
 * or status text, and then refreshes the history and the side panel. A catalog install goes
 * InstallSelected → backend.Download → InstallFile, and a local IPA goes Import → InstallFile.
 * InstallFile reads the metadata, checks the identity, compares against the apps on the device,
 * asks before replacing one, installs, and shows Success. Install actions are held back until the
 * Opened handler has verified the tools and set ready.
 */
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform.Storage;

namespace Vozvrat;

/// <summary>
/// The backend supplies the catalog, device access, Apple ID calls, downloads, installs and
/// history. This class keeps only UI state and the order in which backend calls are made.
/// </summary>
public sealed class MainWindow : Window
{
    static readonly IBrush Ink = Brush.Parse("#EBF5FC");
    static readonly IBrush Mint = Brush.Parse("#20D9F5");
    readonly Backend backend;
    readonly TextBox search = new() { Watermark = "Найти приложение", MinWidth = 260 };
    readonly ComboBox category = new() { MinWidth = 140 };
    readonly ListBox list = new();
    readonly ComboBox variants = new() { HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left };
    readonly ComboBox devices = new() { HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left };
    readonly TextBlock title = new() { Text = "Выберите приложение", FontSize = 23, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
    readonly TextBlock description = new() { TextWrapping = TextWrapping.Wrap };
    readonly TextBlock status = new() { Text = "Подключите iPhone кабелем и подтвердите доверие.", TextWrapping = TextWrapping.Wrap };
    readonly TextBlock apple = new() { Text = "Apple ID не проверен", TextWrapping = TextWrapping.Wrap };
    readonly ProgressBar progress = new() { IsIndeterminate = true, IsVisible = false, Height = 4 };
    readonly Button install = new() { Content = "Установить на iPhone", HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left };
    readonly Button cancel = new() { Content = "Отменить загрузку", IsVisible = false };
    readonly Button official = new() { Content = "Официальный способ", IsVisible = false };
    readonly Button reconcile = new() { Content = "Проверить результат", IsVisible = false };
    readonly StackPanel actions = new() { Spacing = 12 };
    readonly TextBlock history = new() { TextWrapping = TextWrapping.Wrap };
    readonly TextBlock myApps = new() { Text = "Проверьте подключённый iPhone, чтобы увидеть текущие сборки.", TextWrapping = TextWrapping.Wrap };
    readonly TabControl tabs = new();
    /// <summary>
    /// Every button that Work disables while it runs and enables again afterwards. The cancel
    /// button is left out of this list, so it stays clickable during a download.
    /// </summary>
    readonly List<Button> buttons = [];
    /// <summary>
    /// Holds the filtered catalog in the same order as the list rows. Select maps
    /// list.SelectedIndex straight into it, so the two must always be replaced together.
    /// </summary>
    List<CatalogApp> visible = [];
    CatalogApp? selected;
    /// <summary>
    /// Device identifiers whose index matches the items of the devices combo box. RefreshDevices
    /// and Device() both depend on that alignment.
    /// </summary>
    string[] connected = [];
    /// <summary>
    /// Set only by Work while an action runs. While it is set, Work refuses new actions, Filter
    /// does nothing and the window refuses to close.
    /// </summary>
    bool busy;
    /// <summary>
    /// Stays false until backend.VerifyTools completes in the Opened handler. Work's finally block
    /// enables buttons only when this is true, so if verification throws, the action buttons stay
    /// disabled.
    /// </summary>
    bool ready;
    /// <summary>
    /// A fresh source is created for each catalog download. Work's finally block disposes it and
    /// sets it to null, so cancel.Click does nothing outside a download.
    /// </summary>
    CancellationTokenSource? downloading;

    public MainWindow()
    {
        Title = "Возврат · Windows";
        Width = 1120;
        Height = 760;
        MinWidth = 940;
        MinHeight = 620;
        Foreground = Ink;
        Background = Brush.Parse("#050E14");
        // If the backend cannot be created, the window shows only a message and the rest of the
        // constructor is skipped.
        try
        {
            backend = new();
        }
        catch (Exception)
        {
            Content = new TextBlock
            {
                Text = "Не удалось открыть данные приложения. Распакуйте архив целиком и запустите Возврат снова.",
                Margin = new(32)
            };
            // No handlers are attached on this path, so nothing in the window ever reaches the
            // null backend.
            backend = null!;
            return;
        }

        var root = new DockPanel { Margin = new(24) };
        Content = root;

        var header = new StackPanel { Spacing = 6, Margin = new(0, 0, 0, 20) };
        header.Children.Add(new Image
        {
            Source = new Avalonia.Media.Imaging.Bitmap(Path.Combine(AppContext.BaseDirectory, "assets", "brand-logo.png")),
            Width = 240, Height = 80, Stretch = Avalonia.Media.Stretch.Uniform,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
        });
        Icon = new(Path.Combine(AppContext.BaseDirectory, "assets", "AppIcon.ico"));
        header.Children.Add(new TextBlock { Text = "Приложения для вашего iPhone · Windows", Foreground = Ink });
        header.Children.Add(new TextBlock
        {
            Text = "Тестовая сборка · оплата и аккаунт сервиса пока не подключены",
            FontSize = 12, Foreground = Brush.Parse("#91B3C9")
        });
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        var footer = new StackPanel { Spacing = 8, Margin = new(0, 16, 0, 0) };
        footer.Children.Add(progress);
        footer.Children.Add(status);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);

        var side = new Border
        {
            Width = 305,
            Padding = new(22),
            Margin = new(18, 0, 0, 0),
            Background = Brush.Parse("#0B1821"),
            BorderBrush = Brush.Parse("#264353"),
            BorderThickness = new(1),
            CornerRadius = new(12)
        };
        DockPanel.SetDock(side, Dock.Right);
        root.Children.Add(side);

        side.Child = new ScrollViewer { Content = actions };
        actions.Children.Add(new TextBlock { Text = "Ваш iPhone", FontSize = 19, FontWeight = FontWeight.Bold });
        actions.Children.Add(devices);
        // Re-reads the devices and then picks a status message from whether any iPhone was found.
        actions.Children.Add(Action("Обновить подключение", async () =>
        {
            await RefreshDevices();
            SetStatus(connected.Length == 0 ? "Подключите и разблокируйте iPhone. Если он не найден, установите Apple Devices." : "iPhone подключён. Выберите приложение.");
        }));
        actions.Children.Add(Action("Помощь с подключением", () =>
        {
            OpenUrl("https://support.apple.com/guide/devices-windows/welcome/windows");
            return Task.CompletedTask;
        }));
        actions.Children.Add(new Separator());
        actions.Children.Add(apple);
        actions.Children.Add(Action("Войти в Apple ID", async () =>
        {
            // The login only starts after the user presses Продолжить in the privacy confirmation.
            if (!await Confirm("Apple ID и ваши данные", backend.ApplePrivacy())) return;
            SetStatus("Открылось окно входа Apple ID. Введите данные там; затем вернитесь сюда.");
            apple.Text = await backend.AppleLogin() ? "Apple ID подключён" : "Apple не подтвердила вход";
        }));
        actions.Children.Add(Action("Проверить сохранённый вход", async () =>
            apple.Text = await backend.AppleStatus() ? "Apple ID подключён" : "Требуется вход в Apple ID"));
        actions.Children.Add(Action("Зачем нужен Apple ID?", () => Message("Apple ID и ваши данные", backend.ApplePrivacy())));
        actions.Children.Add(Action("Отключить в «Возврате»", async () =>
        {
            await backend.AppleLogout();
            apple.Text = "Apple ID отключён";
            SetStatus("Запись аккаунта удалена из загрузчика. Личные IPA и история сохранены.");
        }));
        actions.Children.Add(new Separator());
        actions.Children.Add(title);
        actions.Children.Add(description);
        actions.Children.Add(variants);
        actions.Children.Add(install);
        buttons.Add(install);
        // Install goes through Work so it is serialized with every other action and its errors
        // become dialogs.
        install.Click += async (_, _) => await Work(InstallSelected);
        actions.Children.Add(official);
        buttons.Add(official);
        // Runs outside Work, so it works while another action is busy. It prefers the backend's
        // official link and falls back to the catalog link, and OpenUrl ignores anything that is
        // not https.
        official.Click += (_, _) => { if (selected is not null) OpenUrl(backend.Official(selected.id) ?? selected.link); };
        actions.Children.Add(Action("Выбрать свой IPA…", Import));
        actions.Children.Add(reconcile);
        buttons.Add(reconcile);
        // Checks a pending install on the selected device and then announces success using the
        // newest history entry's name.
        reconcile.Click += async (_, _) => await Work(async () =>
        {
            await backend.Reconcile(Device());
            await Success(backend.History.Last().Name);
        });
        actions.Children.Add(cancel);
        // Not routed through Work, because Work ignores clicks while busy, and a cancel is only
        // needed during a busy download.
        cancel.Click += (_, _) => downloading?.Cancel();

        root.Children.Add(tabs);
        var catalog = new DockPanel();
        var filters = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 12, Margin = new(0, 0, 0, 12) };
        filters.Children.Add(search);
        filters.Children.Add(category);
        DockPanel.SetDock(filters, Dock.Top);
        catalog.Children.Add(filters);
        catalog.Children.Add(list);
        tabs.Items.Add(new TabItem { Header = "Каталог", Content = catalog });

        var saved = new StackPanel { Spacing = 18, Margin = new(12) };
        saved.Children.Add(new TextBlock { Text = "Мои приложения", FontSize = 24, FontWeight = FontWeight.Bold });
        saved.Children.Add(Action("Проверить версии на iPhone", async () =>
        {
            var result = await backend.MyAppsStatus(Device());
            myApps.Text = "Проверено: " + DateTimeOffset.Now.ToString("g") + "\n\n" + result;
        }));
        saved.Children.Add(myApps);
        saved.Children.Add(new TextBlock
        {
            Text = "Автоматическая проверка более новой совместимой версии пока недоступна. Другой файл можно выбрать в каталоге; перед заменой установленной версии появится подтверждение. Сохранность данных при обновлении не гарантируется.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brush.Parse("#91B3C9")
        });
        saved.Children.Add(new TextBlock { Text = "История операций", FontSize = 18, FontWeight = FontWeight.SemiBold });
        saved.Children.Add(history);
        tabs.Items.Add(new TabItem { Header = "Мои приложения", Content = new ScrollViewer { Content = saved } });

        // "Все" comes first, followed by each distinct category in catalog order. Filter reads
        // "Все" as no category restriction.
        category.ItemsSource = new[] { "Все" }.Concat(backend.Catalog.Select(x => x.category).Distinct()).ToArray();
        category.SelectedIndex = 0;
        search.TextChanged += (_, _) => Filter();
        category.SelectionChanged += (_, _) => Filter();
        list.SelectionChanged += (_, _) => Select();
        // Closing is refused while an operation runs, so a download or install cannot be cut off
        // by closing the window.
        Closing += (_, e) =>
        {
            if (busy) { e.Cancel = true; SetStatus("Дождитесь завершения операции. Загрузку можно отменить кнопкой справа."); }
        };
        // Fills the list and selects the first row, which triggers Select to fill the side panel.
        Filter();
        UpdateHistory();
        // The first operation after the window opens: verify the tools, mark the window ready,
        // load the devices, then read the saved Apple ID state.
        Opened += async (_, _) => await Work(async () =>
        {
            // Run on the thread pool so the check does not block the UI thread.
            await Task.Run(backend.VerifyTools);
            ready = true;
            await RefreshDevices();
            apple.Text = await backend.AppleStatus() ? "Apple ID подключён" : "Требуется вход в Apple ID";
            SetStatus(connected.Length == 0 ? "Подключите iPhone и подтвердите «Доверять». Для Windows нужны драйверы Apple Devices." : "iPhone подключён. Выберите приложение.");
        });
    }

    /// <summary>
    /// Creates a left-aligned button, adds it to buttons so Work disables it along with the rest,
    /// and wraps its action in Work.
    /// </summary>
    Button Action(string text, Func<Task> action)
    {
        var button = new Button { Content = text, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left };
        buttons.Add(button);
        button.Click += async (_, _) => await Work(action);
        return button;
    }

    /// <summary>
    /// Posting to the UI thread lets this be handed to backend.Download and backend.Install as a
    /// status callback, whichever thread calls it.
    /// </summary>
    void SetStatus(string value) => Avalonia.Threading.Dispatcher.UIThread.Post(() => status.Text = value);

    /// <summary>
    /// Returns at once if another action is running, so a double click starts nothing twice.
    /// ToolFailure messages are shown as they are, cancellation only changes the status, and any
    /// other exception gets a generic dialog without its details.
    /// </summary>
    async Task Work(Func<Task> action)
    {
        if (busy) return;
        busy = true;
        progress.IsVisible = true;
        foreach (var button in buttons) button.IsEnabled = false;
        list.IsEnabled = search.IsEnabled = category.IsEnabled = devices.IsEnabled = variants.IsEnabled = false;
        try { await action(); }
        catch (ToolFailure error) { await Message("Не удалось продолжить", error.Message); }
        catch (OperationCanceledException) { SetStatus("Операция отменена."); }
        catch (Exception)
        {
            await Message("Не удалось продолжить", "Проверьте файлы программы, доступ к папке данных и подключение. Данные входа не записываются в журнал.");
        }
        finally
        {
            busy = false;
            progress.IsVisible = false;
            // Buttons come back only once ready is set. The list and filter controls below come
            // back unconditionally.
            foreach (var button in buttons) button.IsEnabled = ready;
            list.IsEnabled = search.IsEnabled = category.IsEnabled = devices.IsEnabled = variants.IsEnabled = true;
            cancel.IsVisible = false;
            downloading?.Dispose();
            downloading = null;
            UpdateHistory();
            // Select runs last so install.IsEnabled is recomputed now that busy is false and
            // backend.Pending may have changed.
            Select();
        }
    }

    /// <summary>
    /// Rebuilds visible from the selected category and the search text, then builds one row per app
    /// with an icon, the name and the category.
    /// </summary>
    void Filter()
    {
        if (busy) return;
        visible = backend.Catalog.Where(a => (category.SelectedItem as string is not { } c || c == "Все" || a.category == c) && Checks.Matches(a, search.Text ?? "")).ToList();
        list.ItemsSource = visible.Select(a =>
        {
            var row = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 14, Margin = new(10) };
            var icon = Path.Combine(backend.Root, "assets", a.icon);
            // The icon is optional: a missing file or an unreadable bitmap leaves the row without
            // an image instead of failing the whole list.
            if (File.Exists(icon)) try { row.Children.Add(new Image { Source = new Avalonia.Media.Imaging.Bitmap(icon), Width = 44, Height = 44 }); } catch { }
            var stack = new StackPanel { Spacing = 3 };
            stack.Children.Add(new TextBlock { Text = a.name, FontSize = 16, FontWeight = FontWeight.SemiBold });
            // Apps with no appIDs install only through a TestFlight invitation, and the subtitle
            // says so.
            stack.Children.Add(new TextBlock { Text = a.category + (a.appIDs.Length == 0 ? " · TestFlight" : ""), Foreground = Brush.Parse("#91B3C9"), FontSize = 12 });
            row.Children.Add(stack);
            return row;
        }).ToArray();
        // Selecting row 0 fires SelectionChanged and so calls Select. When nothing matches, the
        // selection is cleared and Select is called directly to reset the side panel.
        if (visible.Count > 0) list.SelectedIndex = 0;
        else { selected = null; Select(); }
    }

    /// <summary>
    /// Reads the current list row and updates the side panel: title, description, variant picker,
    /// install button label and state, and whether the official-link button shows.
    /// </summary>
    void Select()
    {
        selected = list.SelectedIndex >= 0 && list.SelectedIndex < visible.Count ? visible[list.SelectedIndex] : null;
        title.Text = selected?.name ?? "Ничего не найдено";
        description.Text = selected is null ? "Измените запрос или категорию." : selected.appIDs.Length == 0 ? "Установка через приглашение TestFlight. Откройте ссылку на iPhone." : "Доступность файла зависит от Apple ID. Выберите вариант и нажмите «Установить».";
        var current = variants.SelectedItem as string;
        variants.ItemsSource = selected?.appIDs ?? [];
        // Keeps the chosen variant when the new app also has it, otherwise takes its first ID.
        // Example: with "b" chosen and a new app offering ["a","b"], "b" stays; with ["c"], "c" is
        // chosen.
        variants.SelectedItem = selected?.appIDs.Contains(current ?? "") == true ? current : selected?.appIDs.FirstOrDefault();
        // The null-lifted comparison is false when nothing is selected, so the picker shows only
        // for apps with two or more IDs.
        variants.IsVisible = selected?.appIDs.Length > 1;
        install.Content = selected?.appIDs.Length == 0 ? "Открыть приглашение" : "Установить на iPhone";
        // Install stays disabled before the tools are verified, during an operation, while an
        // install is pending reconciliation, and for the id "sbermarket".
        install.IsEnabled = ready && !busy && selected is not null && backend.Pending is null && selected.id != "sbermarket";
        if (selected?.id == "sbermarket") description.Text = "В источнике есть конфликт идентификаторов. Установка приостановлена до проверки.";
        official.IsVisible = selected is not null && backend.Official(selected.id) is not null;
    }

    /// <summary>
    /// Reloads the device list while keeping the same device selected, matched by identifier rather
    /// than by position.
    /// </summary>
    async Task RefreshDevices()
    {
        // Earlier version results belong to the previous device list, so they are replaced with a
        // prompt to check again.
        myApps.Text = "Нажмите «Проверить версии на iPhone» для актуальных данных.";
        var previous = devices.SelectedIndex >= 0 && devices.SelectedIndex < connected.Length ? connected[devices.SelectedIndex] : null;
        connected = await backend.Devices();
        // Labels show a running number and up to the last six characters of the id. Example:
        // "00008030ABCDEF" at index 0 becomes "iPhone 1 · …ABCDEF". Math.Min keeps shorter ids
        // from throwing.
        devices.ItemsSource = connected.Select((id, i) => $"iPhone {i + 1} · …{id[^Math.Min(id.Length, 6)..]}").ToArray();
        // Reselects the previous device if it is still connected, otherwise the first device, or
        // -1 when the list is empty.
        devices.SelectedIndex = previous is not null && Array.IndexOf(connected, previous) is var match && match >= 0 ? match : (connected.Length > 0 ? 0 : -1);
    }
    /// <summary>
    /// Throws ToolFailure when no device is selected, so Work shows the connection hint as a
    /// dialog.
    /// </summary>
    string Device() => devices.SelectedIndex >= 0 && devices.SelectedIndex < connected.Length ? connected[devices.SelectedIndex] : throw new ToolFailure("Подключите iPhone кабелем, разблокируйте и подтвердите доверие.", false);

    async Task InstallSelected()
    {
        if (selected is not { } app) return;
        // TestFlight-only apps open their invitation link and skip the device and download steps.
        if (app.appIDs.Length == 0) { OpenUrl(app.link); return; }
        // The device is resolved before the download, so a missing iPhone fails before any file is
        // fetched.
        var device = Device();
        var id = variants.SelectedItem as string ?? app.appIDs[0];
        downloading = new();
        cancel.IsVisible = true;
        // Cancel shows only for the duration of the download. Cancelling throws
        // OperationCanceledException, which Work reports in the status line.
        var file = await backend.Download(id, SetStatus, downloading.Token);
        cancel.IsVisible = false;
        await InstallFile(file, device, id);
    }

    async Task Import()
    {
        // Checks the device before opening the picker, so the user is not asked for a file that
        // cannot be installed.
        var device = Device();
        var files = await StorageProvider.OpenFilePickerAsync(new()
        {
            Title = "Выберите IPA", AllowMultiple = false,
            FileTypeFilter = [new("Приложение iPhone") { Patterns = ["*.ipa"] }]
        });
        if (files.Count == 0) return;
        // Only files with a local path are accepted. Imported files pass no expected ID, so their
        // identity is not checked against the catalog.
        var path = files[0].TryGetLocalPath() ?? throw new ToolFailure("Выберите локальный файл IPA.", false);
        await InstallFile(path, device);
    }

    /// <summary>
    /// Shared install path for downloaded and imported IPAs. It needs ready, compares the file's
    /// metadata with the apps on the device, and asks before replacing an installed app.
    /// </summary>
    async Task InstallFile(string path, string device, string? expectedID = null)
    {
        if (!ready) throw new ToolFailure("Проверка компонентов ещё не завершена.", false);
        var info = await backend.Metadata(path);
        // For catalog downloads, the file's identity must match the variant that was requested.
        if (expectedID is not null) Checks.RequireIdentity(info, expectedID);
        var apps = await backend.Apps(device);
        // The true flag checks for this exact version. If it is already installed, the install
        // stops with a message.
        if (Checks.Contains(apps, info, true)) { await Message("Приложение уже установлено", info.name + " этой версии уже есть на iPhone."); return; }
        // The false flag checks for the app in any version. If it is present, installing only
        // continues after the user confirms the replacement.
        if (Checks.Contains(apps, info, false) && !await Confirm("Приложение уже есть на iPhone", "Установка заменит текущую версию «" + info.name + "». Продолжить?")) return;
        await backend.Install(path, device, info, SetStatus);
        await Success(info.name);
    }

    void UpdateHistory()
    {
        // Lists entries newest first, each showing its name, status, build and local time.
        history.Text = backend.History.Count == 0 ? "Здесь появятся результаты установки." : string.Join("\n\n", backend.History.AsEnumerable().Reverse().Select(x => $"{x.Name}\n{x.Status} · сборка {x.Build} · {x.At.ToLocalTime():dd.MM.yyyy HH:mm}"));
        // The "Проверить результат" button shows only while the backend holds a pending install.
        reconcile.IsVisible = backend.Pending is not null;
    }

    /// <summary>
    /// Modal success dialog. "Установить ещё" switches back to the catalog tab before closing.
    /// </summary>
    async Task Success(string name)
    {
        SetStatus("Установка завершена. Откройте приложение на iPhone.");
        var window = new Window { Title = "Приложение установлено", Width = 490, SizeToContent = SizeToContent.Height, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Brush.Parse("#0B1821") };
        var panel = new StackPanel { Spacing = 20, Margin = new(36) };
        window.Content = panel;
        panel.Children.Add(new TextBlock { Text = "✓", FontSize = 84, Foreground = Mint, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center });
        panel.Children.Add(new TextBlock { Text = name + " установлен на ваш iPhone", FontSize = 24, FontWeight = FontWeight.Bold, TextWrapping = TextWrapping.Wrap, TextAlignment = Avalonia.Media.TextAlignment.Center });
        panel.Children.Add(new TextBlock { Text = "Откройте приложение на iPhone. При первом запуске может потребоваться подтверждение Apple ID.", TextWrapping = TextWrapping.Wrap, TextAlignment = Avalonia.Media.TextAlignment.Center });
        var another = new Button { Content = "Установить ещё", HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left };
        another.Click += (_, _) => { tabs.SelectedIndex = 0; window.Close(); };
        panel.Children.Add(another);
        var closeButton = new Button { Content = "Закрыть", HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
        closeButton.Click += (_, _) => window.Close();
        panel.Children.Add(closeButton);
        await window.ShowDialog(this);
    }

    Task Message(string heading, string text) => Dialog(heading, text, false);
    Task<bool> Confirm(string heading, string text) => Dialog(heading, text, true);

    /// <summary>
    /// Modal dialog whose long text scrolls past 400 pixels. In confirm mode it returns true for
    /// Продолжить and false for Отмена; in message mode it has only Готово.
    /// </summary>
    async Task<bool> Dialog(string heading, string text, bool confirm)
    {
        var window = new Window { Title = heading, Width = 450, SizeToContent = SizeToContent.Height, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var panel = new StackPanel { Spacing = 18, Margin = new(28) };
        window.Content = panel;
        panel.Children.Add(new TextBlock { Text = heading, FontSize = 22, FontWeight = FontWeight.Bold, Foreground = Mint, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new ScrollViewer { MaxHeight = 400, Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap } });
        var actions = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 12, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
        if (confirm)
        {
            var no = new Button { Content = "Отмена" };
            no.Click += (_, _) => window.Close(false);
            actions.Children.Add(no);
        }
        var yes = new Button { Content = confirm ? "Продолжить" : "Готово" };
        yes.Click += (_, _) => window.Close(true);
        actions.Children.Add(yes);
        panel.Children.Add(actions);
        return await window.ShowDialog<bool>(this);
    }

    /// <summary>
    /// Opens the link with the system shell only if it is an absolute https URL. Any other string
    /// is ignored silently.
    /// </summary>
    static void OpenUrl(string url)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out var value) && value.Scheme == Uri.UriSchemeHttps)
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(value.AbsoluteUri) { UseShellExecute = true });
    }
}
