/*
 * Lists the program presets of PackageCatalog and installs a chosen preset with winget, one
 * package after another, reporting progress and failures in the status line.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace MyDriverInstaller.App;

public partial class ProgramsWindow
{
    /// <summary>
    /// Cancelled when the window closes; Install stops waiting, starts no further package and
    /// touches no control afterwards.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();

    public ProgramsWindow()
    {
        InitializeComponent();
        PresetList.ItemsSource = PackageCatalog.Presets;
    }

    /// <summary>
    /// Every Instalar button stays disabled for the whole batch so two batches can't overlap; the
    /// finally block restores them.
    /// </summary>
    private async void Install(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: PackagePreset preset }) return;
        PresetList.IsEnabled = false;
        var failed = new List<string>();
        try
        {
            for (int index = 0; index < preset.Packages.Length; index++)
            {
                Package package = preset.Packages[index];
                Status.Text = $"Instalando {package.Name} ({index + 1} de {preset.Packages.Length})…";
                var start = new ProcessStartInfo("winget") { UseShellExecute = false, CreateNoWindow = true };
                foreach (string argument in new[] { "install", "--id", package.Id, "--exact", "--source", package.Source, "--accept-package-agreements", "--accept-source-agreements" })
                    start.ArgumentList.Add(argument);
                if (package.Pinned)
                {
                    start.ArgumentList.Add("--version");
                    start.ArgumentList.Add(package.Version);
                }
                using Process process = Process.Start(start)!;
                await process.WaitForExitAsync(lifetime.Token);
                if (lifetime.IsCancellationRequested) return;
                if (process.ExitCode != 0) failed.Add(package.Name);
            }
            int installed = preset.Packages.Length - failed.Count;
            Status.Text = failed.Count == 0
                ? $"{installed} programa(s) instalado(s)."
                : $"{installed} programa(s) instalado(s). Falharam: {string.Join(", ", failed)}.";
        }
        catch (Win32Exception)
        {
            Status.Text = "O winget não foi encontrado. Instale o Instalador de Aplicativo da Microsoft Store.";
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
        }
        finally
        {
            if (!lifetime.IsCancellationRequested)
                PresetList.IsEnabled = true;
        }
    }

    private void WindowClosed(object? sender, EventArgs e)
    {
        lifetime.Cancel();
    }
}
