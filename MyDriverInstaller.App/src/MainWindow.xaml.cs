/*
 * Runs the main window of the driver inventory tool. A scan pulls an InventorySnapshot from the
 * hardware inventory, wraps each device in a DeviceRow sorted by name, and fills the summary
 * buttons, the system tab and the official utility list. The rows array is the shared state behind
 * filtering, marking and export. RefreshList rebuilds the visible list from it using the search
 * text, the issues checkbox and the missingOnly flag. Export writes either the whole snapshot or
 * only the marked devices as JSON. The chosen theme index is stored under the current user's
 * registry key and reapplied when Windows high contrast or glass colour changes.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using MyDriverInstaller.Core;
using MyDriverInstaller.Hardware;

namespace MyDriverInstaller.App;

/// <summary>Janela WPF dos estados de verificação, dados vazios, erro e concluído.</summary>
public partial class MainWindow
{
    /// <summary>
    /// Per-user registry key holding the theme index, read in the constructor and written by
    /// ChangeTheme.
    /// </summary>
    private const string PreferencesKey = @"Software\PrideZo\TgDriver";
    private readonly IHardwareInventory inventory = new WindowsHardwareInventory();
    /// <summary>
    /// Cancelled when the window closes; Scan passes its token and checks it after the await, so no
    /// control is touched once the window is gone.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Current scan result as display rows, sorted by device name; empty until the first scan, and
    /// the source for filtering, marking and export.
    /// </summary>
    private DeviceRow[] rows = [];
    /// <summary>
    /// Last successful scan; null means there is nothing to export and selects the placeholder text
    /// in RefreshList.
    /// </summary>
    private InventorySnapshot? snapshot;
    /// <summary>
    /// Set only by the Sem driver button; any change to the issues checkbox clears it.
    /// </summary>
    private bool missingOnly;
    /// <summary>
    /// True while the constructor runs, so events raised by setting initial values neither refresh
    /// the list nor write the theme back to the registry.
    /// </summary>
    private bool initializing = true;

    public MainWindow()
    {
        InitializeComponent();
        try
        {
            // A missing key yields null, and a stored value that is not an int in 0–2 falls back
            // to 0 (Sistema); for example a stored 5 gives index 0.
            using var preferences = Registry.CurrentUser.OpenSubKey(PreferencesKey);
            ThemeSelector.SelectedIndex = preferences?.GetValue("Theme") is int value && value is >= 0 and <= 2 ? value : 0;
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            ThemeSelector.SelectedIndex = 0;
            Status.Text = "Não foi possível carregar a preferência de tema.";
        }
        // ChangeTheme is suppressed while initializing, so the theme is applied here explicitly.
        ApplyTheme(ThemeSelector.SelectedIndex);
        // Static event; WindowClosed unsubscribes it, otherwise SystemParameters would keep
        // referencing this window.
        SystemParameters.StaticPropertyChanged += SystemAppearanceChanged;
        initializing = false;
    }

    /// <summary>
    /// Both buttons stay disabled for the whole scan so a second scan or an export can't overlap
    /// it; the finally block restores them.
    /// </summary>
    private async void Scan(object sender, RoutedEventArgs e)
    {
        ScanButton.IsEnabled = false;
        ExportButton.IsEnabled = false;
        Progress.Visibility = Visibility.Visible;
        Status.Text = "Consultando os dispositivos do Windows…";
        try
        {
            InventorySnapshot result = await inventory.ScanAsync(lifetime.Token);
            // The window may have closed during the await, in which case the result is dropped
            // without touching controls.
            if (lifetime.IsCancellationRequested) return;
            snapshot = result;
            // Marks survive a rescan: instance IDs of marked rows are collected case-insensitively
            // before rows is replaced, then reapplied to rows with the same ID; devices no longer
            // present lose their mark.
            HashSet<string> marked = rows.Where(row => row.Marked).Select(row => row.Device.InstanceId).ToHashSet(StringComparer.OrdinalIgnoreCase);
            rows = result.Devices.Select(device => new DeviceRow(device, HealthLabel(device.Health)))
                .OrderBy(row => row.Device.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToArray();
            foreach (DeviceRow row in rows) row.Marked = marked.Contains(row.Device.InstanceId);
            UpdateExportLabel();
            // Counts only MissingDriver, while problems below uses HasIssue, which also includes
            // Disabled and Problem devices.
            int missing = result.Devices.Count(device => device.Health == DeviceHealth.MissingDriver);
            int problems = rows.Count(row => row.HasIssue);
            Summary.Visibility = Visibility.Collapsed;
            ScanHighlights.Visibility = Visibility.Visible;
            AllDevices.Content = $"Todos ({rows.Length})";
            MissingDrivers.Content = $"Sem driver ({missing})";
            ProblemDevices.Content = $"Com problemas ({problems})";
            // Blank parts are dropped: with blank manufacturer and model the line starts at the
            // Windows build, and with only a model it shows just that model; the build part is
            // never blank.
            Computer.Text = string.Join("  ·  ", new[]
            {
                string.Join(" ", new[] { result.Computer.Manufacturer, result.Computer.Model }.Where(value => !string.IsNullOrWhiteSpace(value))),
                "Windows build " + result.WindowsVersion,
                result.Architecture
            }.Where(value => !string.IsNullOrWhiteSpace(value)));
            SystemDetails.Text = FormatSystem(result);
            var utilities = UtilityCatalog.Find(result);
            UtilitiesList.ItemsSource = utilities;
            UtilitiesStatus.Text = utilities.Count == 0
                ? "Nenhum programa oficial encontrado no catálogo para o hardware detectado."
                : "Consulte a compatibilidade do seu modelo na página oficial antes de instalar.";
            // Runs after rows is replaced, so the current filters apply to the new data.
            RefreshList();
            Status.Text = result.Warnings.Count == 0
                ? $"Verificação concluída às {result.CapturedAtUtc.ToLocalTime():HH:mm:ss}."
                : $"Verificação concluída com {result.Warnings.Count} aviso(s). Consulte a aba Computador.";
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // Errors after close are swallowed; otherwise the message is shown and any previous
            // snapshot stays exportable.
            if (!lifetime.IsCancellationRequested)
                Status.Text = "Falha na verificação. " + exception.Message;
        }
        finally
        {
            if (!lifetime.IsCancellationRequested)
            {
                Progress.Visibility = Visibility.Collapsed;
                ScanButton.IsEnabled = true;
                // Export stays disabled until at least one scan has succeeded.
                ExportButton.IsEnabled = snapshot is not null;
            }
        }
    }

    private void OpenUtility(object sender, RoutedEventArgs e)
    {
        // Each utility button carries its UtilityLink in Tag from the item template.
        if (sender is not Button { Tag: UtilityLink link }) return;
        // UseShellExecute lets the shell open the URL with the default handler; a Win32Exception
        // from that is reported in the status line.
        try
        {
            using Process? process = Process.Start(new ProcessStartInfo(link.Url.AbsoluteUri) { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception)
        {
            Status.Text = "Não foi possível abrir o navegador padrão.";
        }
    }

    private void OpenPrograms(object sender, RoutedEventArgs e)
    {
        // Modal with this window as owner, so the main window is blocked until it closes.
        new ProgramsWindow { Owner = this }.ShowDialog();
    }

    private void ChangeFilter(object sender, RoutedEventArgs e)
    {
        // Toggling the issues checkbox leaves the Sem driver view, while search text changes keep
        // it.
        if (sender == IssuesOnly) missingOnly = false;
        if (!initializing) RefreshList();
    }

    private void ShowAll(object sender, RoutedEventArgs e)
    {
        missingOnly = false;
        IssuesOnly.IsChecked = false;
        SearchBox.Clear();
        // Refreshed explicitly because clearing an empty box or unchecking an unchecked box raises
        // no event.
        RefreshList();
    }

    private void ShowMissing(object sender, RoutedEventArgs e)
    {
        // Order matters: unchecking raises ChangeFilter, which resets missingOnly, so the flag is
        // set last; setting it first would be undone.
        IssuesOnly.IsChecked = false;
        SearchBox.Clear();
        missingOnly = true;
        RefreshList();
    }

    private void ShowProblems(object sender, RoutedEventArgs e)
    {
        // Cleared here because checking an already checked box raises no ChangeFilter to reset it.
        missingOnly = false;
        SearchBox.Clear();
        IssuesOnly.IsChecked = true;
        RefreshList();
    }

    private void DeviceMarked(object sender, RoutedEventArgs e)
    {
        // The checkbox binding is one-way, so the click writes the new state into the row here.
        if (sender is CheckBox { Tag: DeviceRow row } check)
            row.Marked = check.IsChecked == true;
        UpdateExportLabel();
    }

    private void UpdateExportLabel()
    {
        int marked = rows.Count(row => row.Marked);
        // For example 3 marked rows show Exportar marcados (3); with none the button exports the
        // full inventory.
        ExportButton.Content = marked == 0 ? "Exportar JSON" : $"Exportar marcados ({marked})";
    }

    private void RefreshList()
    {
        string query = SearchBox.Text.Trim();
        // All three filters must hold; an empty query matches every row.
        DeviceRow[] visible = rows.Where(row => (!missingOnly || row.Device.Health == DeviceHealth.MissingDriver)
            && (IssuesOnly.IsChecked != true || row.HasIssue) && row.Matches(query))
            .ToArray();
        DeviceList.ItemsSource = visible;
        // Clearing the selection can raise SelectDevice, which sets its own text; Details is
        // assigned after it so the message here wins.
        DeviceList.SelectedItem = null;
        Details.Text = snapshot is null
            ? "Selecione um dispositivo para ver os detalhes."
            : visible.Length == 0 ? "Nenhum dispositivo corresponde aos filtros." : "Clique em um dispositivo para ver os detalhes.";
    }

    private void SelectDevice(object sender, SelectionChangedEventArgs e)
    {
        if (DeviceList.SelectedItem is not DeviceRow selected)
        {
            Details.Text = "Clique em um dispositivo para ver os detalhes.";
            return;
        }
        // Brings the device tab forward in case another tab was open.
        DetailTabs.SelectedItem = DeviceTab;
        DeviceInfo device = selected.Device;
        Details.Text = string.Join(Environment.NewLine,
            device.Name,
            "",
            $"Estado: {selected.State}{(device.ProblemCode is { } code ? $" (código {code})" : "")}",
            "Categoria: " + device.Category,
            "Fabricante: " + Show(device.Manufacturer),
            "Classe: " + Show(device.DeviceClass),
            "Versão do driver: " + Show(device.DriverVersion),
            "Fornecedor: " + Show(device.DriverProvider),
            "Data: " + Show(device.DriverDateUtc?.ToString("dd/MM/yyyy")),
            "INF: " + Show(device.DriverInf),
            "",
            "ID da instância",
            device.InstanceId,
            "",
            "IDs de hardware",
            Join(device.HardwareIds),
            "",
            "IDs compatíveis",
            Join(device.CompatibleIds));
    }

    private async void Export(object sender, RoutedEventArgs e)
    {
        // Nothing to export before the first successful scan.
        if (snapshot is not { } result) return;
        var selected = rows.Where(row => row.Marked).Select(row => row.Device).ToArray();
        // With any rows marked, a copy of the snapshot listing only those devices is exported;
        // computer details and warnings are kept.
        if (selected.Length > 0)
            result = result with { Devices = selected };
        var dialog = new SaveFileDialog
        {
            Title = "Exportar inventário do computador",
            Filter = "Arquivo JSON (*.json)|*.json",
            DefaultExt = ".json",
            FileName = selected.Length == 0 ? "TgDriver-inventario.json" : "TgDriver-dispositivos-marcados.json"
        };
        // Cancelling the dialog returns before any button is disabled.
        if (dialog.ShowDialog(this) != true) return;
        // Disabled during the write so a scan can't replace rows or a second export start
        // meanwhile; the finally block re-enables both.
        ExportButton.IsEnabled = false;
        ScanButton.IsEnabled = false;
        try
        {
            // Web defaults give camelCase property names, and the converter writes enums as
            // camelCase strings rather than numbers.
            var options = new JsonSerializerOptions(JsonSerializerDefaults.Web)
            {
                WriteIndented = true
            };
            options.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase));
            string json = JsonSerializer.Serialize(result, options);
            await File.WriteAllTextAsync(dialog.FileName, json);
            Status.Text = "Inventário exportado. Revise os IDs de hardware antes de compartilhar.";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Status.Text = "Falha ao exportar. " + exception.Message;
        }
        finally
        {
            ScanButton.IsEnabled = true;
            ExportButton.IsEnabled = true;
        }
    }

    private void ChangeTheme(object sender, SelectionChangedEventArgs e)
    {
        // Skips the startup assignment and a transient -1 index.
        if (initializing || ThemeSelector.SelectedIndex < 0) return;
        int value = ThemeSelector.SelectedIndex;
        ApplyTheme(value);
        try
        {
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(PreferencesKey);
            // Stored as a DWORD so the constructor's int check reads it back.
            key.SetValue("Theme", value, RegistryValueKind.DWord);
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            // The theme stays applied even when saving fails.
            Status.Text = "O tema foi aplicado. A preferência não pôde ser salva.";
        }
    }

    /// <summary>Aplica Sistema, Claro ou Escuro e mantém alto contraste com as cores do Windows.</summary>
    private void ApplyTheme(int index)
    {
        // The brushes below are application resources referenced with DynamicResource, so
        // replacing them restyles open windows.
        Application.Current.ThemeMode = index switch
        {
            1 => ThemeMode.Light,
            2 => ThemeMode.Dark,
            _ => ThemeMode.System
        };
        // Sistema (0) follows the Windows app theme: index 0 with AppsUseLightTheme = 0 gives dark
        // brushes, and index 1 is always light.
        bool dark = index == 2 || (index == 0 && SystemThemeIsDark());
        // In high contrast the Windows system brushes replace every custom colour, whatever the
        // index.
        bool highContrast = SystemParameters.HighContrast;
        var resources = Application.Current.Resources;
        resources["PageBrush"] = highContrast ? SystemColors.WindowBrush : Brush(dark ? "#101923" : "#ECF2F7");
        resources["PanelBrush"] = highContrast ? SystemColors.WindowBrush : Brush(dark ? "#192734" : "#FFFFFF");
        resources["InkBrush"] = highContrast ? SystemColors.WindowTextBrush : Brush(dark ? "#F1F8FE" : "#132839");
        resources["ActionBrush"] = highContrast ? SystemColors.HighlightBrush : Brush(dark ? "#71DDF6" : "#005C76");
        resources["ActionInkBrush"] = highContrast ? SystemColors.HighlightTextBrush : Brush(dark ? "#102331" : "#FFFFFF");
        resources["IssueBrush"] = highContrast ? SystemColors.WindowTextBrush : Brush(dark ? "#FFC184" : "#8D3A08");
    }

    private static SolidColorBrush Brush(string value)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(value));
        // Frozen brushes are immutable, so each can sit in the shared resources without change
        // tracking.
        brush.Freeze();
        return brush;
    }

    private static bool SystemThemeIsDark()
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // An absent key or value counts as light.
            return key?.GetValue("AppsUseLightTheme") is int value && value == 0;
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            return false;
        }
    }

    private void SystemAppearanceChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these two properties trigger a reapply, queued on the window's dispatcher so
        // ApplyTheme runs on the UI thread.
        if (e.PropertyName is nameof(SystemParameters.HighContrast) or nameof(SystemParameters.WindowGlassColor))
            _ = Dispatcher.InvokeAsync(() => ApplyTheme(ThemeSelector.SelectedIndex));
    }

    private void WindowClosed(object? sender, EventArgs e)
    {
        SystemParameters.StaticPropertyChanged -= SystemAppearanceChanged;
        // Cancels any scan in flight; Scan then leaves the controls alone.
        lifetime.Cancel();
    }

    private static string FormatSystem(InventorySnapshot result)
    {
        ComputerInfo computer = result.Computer;
        // Sections are separated by blank lines; empty lists show Indisponível and no warnings
        // shows Nenhum, and board and BIOS entries are trimmed so a blank manufacturer leaves no
        // leading space.
        return string.Join(Environment.NewLine + Environment.NewLine,
            $"Fabricante: {Show(computer.Manufacturer)}{Environment.NewLine}Modelo: {Show(computer.Model)}",
            $"Windows: {result.WindowsVersion} ({result.Architecture})",
            "Processadores" + Environment.NewLine + Join(computer.Processors),
            "Placas-mãe" + Environment.NewLine + Join(computer.Baseboards.Select(board => (board.Manufacturer + " " + board.Model).Trim())),
            "BIOS / firmware (" + Show(computer.FirmwareType) + ")" + Environment.NewLine + Join(computer.Bios.Select(bios => (bios.Manufacturer + " " + bios.Version).Trim())),
            "Filas de impressão locais" + Environment.NewLine + Join(computer.Printers),
            "Avisos da verificação" + Environment.NewLine + (result.Warnings.Count == 0 ? "Nenhum" : Join(result.Warnings)));
    }

    /// <summary>
    /// Fallback text for any blank value.
    /// </summary>
    private static string Show(string? value) => string.IsNullOrWhiteSpace(value) ? "Indisponível" : value;
    /// <summary>
    /// Blank entries are dropped before joining; if nothing is left the result is Indisponível.
    /// </summary>
    private static string Join(IEnumerable<string> values) => Show(string.Join(Environment.NewLine, values.Where(value => !string.IsNullOrWhiteSpace(value))));

    /// <summary>
    /// Labels shown in the list; any health value not listed gets Estado indisponível.
    /// </summary>
    private static string HealthLabel(DeviceHealth health) => health switch
    {
        DeviceHealth.NoProblemReported => "Sem problema reportado",
        DeviceHealth.MissingDriver => "Sem driver",
        DeviceHealth.Disabled => "Desativado",
        DeviceHealth.Problem => "Com problema",
        _ => "Estado indisponível"
    };

    /// <summary>
    /// Display wrapper for one device; Marked is its only mutable state and is what export and
    /// rescans read.
    /// </summary>
    public sealed record DeviceRow(DeviceInfo Device, string State)
    {
        public bool Marked { get; set; }
        /// <summary>
        /// Drives the Com problemas count and filter as well as the highlighted state text in the
        /// list.
        /// </summary>
        public bool HasIssue => Device.Health is DeviceHealth.MissingDriver or DeviceHealth.Disabled or DeviceHealth.Problem;

        /// <summary>
        /// Case-insensitive substring search over name, category, instance ID, manufacturer and
        /// every hardware and compatible ID; null fields are skipped and an empty query always
        /// matches.
        /// </summary>
        internal bool Matches(string text) =>
            text.Length == 0 || new[] { Device.Name, Device.Category, Device.InstanceId, Device.Manufacturer }
                .Concat(Device.HardwareIds).Concat(Device.CompatibleIds)
                .Any(value => value?.Contains(text, StringComparison.OrdinalIgnoreCase) == true);
    }
}
