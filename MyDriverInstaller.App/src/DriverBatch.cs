/*
 * Matches the inventory snapshot's computer maker, baseboard makers and video devices against
 * three static catalogs of vendor utilities, and returns one link per distinct URL with the
 * matched hardware labels merged. Package and PackagePreset describe installable software, shown
 * with an icon and a one-line metadata summary; PackageCatalog holds the winget presets that the
 * Programas window installs. Find calls Match for each source, builds links
 * through Link, and groups by URL only at the end, so duplicates from different sources collapse.
 */
using System.Linq;
using MyDriverInstaller.Core;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Media;

namespace MyDriverInstaller.App;

sealed record Package(string Name, string Id, string Version, string Source)
{
    public string Metadata => $"{Id} · {DisplayVersion} · {Source}";
    public System.Windows.Media.ImageSource? Icon => ProgramIcons.Find(Id);
    /// <summary>
    /// A version of "Unknown", in any letter case, is shown as a dash in Metadata.
    /// </summary>
    string DisplayVersion => Pinned ? Version : "—";
    /// <summary>
    /// A version of "Unknown", in any letter case, is not pinned: winget takes the newest one.
    /// </summary>
    internal bool Pinned => !Version.Equals("Unknown", StringComparison.OrdinalIgnoreCase);
}
sealed record PackagePreset(string Name, Package[] Packages);
sealed record UtilityLink(string Name, Uri Url, string Hardware);
static class PackageCatalog
{
    /// <summary>
    /// Windows Package Manager ids from the winget source; a Version of "Unknown" is not pinned.
    /// </summary>
    internal static readonly PackagePreset[] Presets =
    [
        new("Essenciais",
        [
            new("Mozilla Firefox", "Mozilla.Firefox", "Unknown", "winget"),
            new("7-Zip", "7zip.7zip", "Unknown", "winget"),
            new("VLC media player", "VideoLAN.VLC", "Unknown", "winget")
        ]),
        new("Runtimes",
        [
            new("Microsoft Visual C++ 2015-2022 Redistributable (x64)", "Microsoft.VCRedist.2015+.x64", "Unknown", "winget"),
            new("Microsoft .NET Windows Desktop Runtime 10", "Microsoft.DotNet.DesktopRuntime.10", "Unknown", "winget"),
            new("DirectX End-User Runtime", "Microsoft.DirectX", "Unknown", "winget")
        ])
    ];
}
static class UtilityCatalog
{
    /// <summary>
    /// Makers holds name aliases, but GraphicsApps uses only its first element, as a PCI vendor ID.
    /// </summary>
    sealed record Entry(string[] Makers, string Name, string Url);

    static readonly Entry[] ComputerApps =
    [
        new(["ASUSTeK", "ASUS"], "MyASUS", "https://www.asus.com/br/support/faq/1039718/"),
        new(["Acer"], "Acer Care Center e utilitários por modelo", "https://www.acer.com/br-pt/support/drivers-and-manuals"),
        new(["Dell"], "Dell SupportAssist", "https://www.dell.com/support/contents/pt-br/article/product-support/self-support-knowledgebase/software-and-downloads/supportassist"),
        new(["HP", "HP Inc.", "Hewlett-Packard", "Hewlett Packard"], "HP Support Assistant", "https://support.hp.com/sk-en/document/ish_2025988-1592331-16"),
        new(["Lenovo"], "Lenovo Vantage", "https://support.lenovo.com/us/en/solutions/ht513279"),
        new(["Samsung"], "Samsung Update", "https://apps.microsoft.com/detail/9NQ3HDB99VBF"),
        new(["MSI", "Micro-Star"], "MSI Center", "https://www.msi.com/Landing/MSI-Center"),
        new(["Gigabyte"], "GIGABYTE Control Center", "https://www.gigabyte.com/Consumer/Software/GIGABYTE-Control-Center/"),
        new(["Positivo"], "Suporte Positivo por modelo", "https://www.meupositivo.com.br/para-voce/suporte-tecnico/drivers"),
        new(["Microsoft Corporation"], "Suporte e downloads para Surface", "https://support.microsoft.com/surface")
    ];

    static readonly Entry[] BoardApps =
    [
        new(["ASUSTeK", "ASUS"], "ASUS Armoury Crate", "https://www.asus.com/support/faq/1041654/"),
        new(["MSI", "Micro-Star"], "MSI Center", "https://www.msi.com/Landing/MSI-Center"),
        new(["Gigabyte"], "GIGABYTE Control Center", "https://www.gigabyte.com/Consumer/Software/GIGABYTE-Control-Center/"),
        new(["ASRock"], "Utilitários ASRock por modelo", "https://www.asrock.com/support/index.asp")
    ];

    static readonly Entry[] GraphicsApps =
    [
        new(["10DE"], "NVIDIA App", "https://www.nvidia.com/en-us/software/nvidia-app/"),
        new(["1002"], "AMD Software: Adrenalin Edition", "https://www.amd.com/pt/support/download/drivers.html"),
        new(["8086"], "Intel Graphics Command Center", "https://www.intel.com/content/www/us/en/support/articles/000055840/graphics/processor-graphics.html")
    ];

    internal static IReadOnlyList<UtilityLink> Find(InventorySnapshot snapshot)
    {
        var computer = snapshot.Computer;
        var apps = new List<UtilityLink>();
        if (Match(ComputerApps, computer.Manufacturer) is { } app)
            apps.Add(Link(app, $"Computador · {Identity(computer.Manufacturer, computer.Model)}"));

        // When PcSystemType equals 2, no baseboard is checked; a null type is not equal to 2, so
        // boards are still checked.
        if (computer.PcSystemType != 2)
            foreach (var board in computer.Baseboards)
                if (Match(BoardApps, board.Manufacturer) is { } boardApp)
                    apps.Add(Link(boardApp, $"Placa-mãe · {Identity(board.Manufacturer, board.Model)}"));

        // The prefix includes the trailing "&". For example, an ID starting with PCI\VEN_10DE&
        // selects NVIDIA App.
        foreach (var gpu in snapshot.Devices.Where(device => device.Category == "Vídeo"))
            foreach (var graphicsApp in GraphicsApps.Where(entry => gpu.HardwareIds.Any(id => id.StartsWith($@"PCI\VEN_{entry.Makers[0]}&", StringComparison.OrdinalIgnoreCase))))
                apps.Add(Link(graphicsApp, $"Vídeo · {gpu.Name}"));
        // Links with the same URL merge, keeping the first name. For example, an MSI computer and
        // an MSI board both yield MSI Center, with Hardware "Computador · … • Placa-mãe · …".
        // Distinct drops repeated labels, such as from two GPUs with the same name.
        return apps.GroupBy(link => link.Url).Select(group => group.First() with { Hardware = string.Join(" • ", group.Select(link => link.Hardware).Distinct()) }).ToArray();
    }

    /// <summary>
    /// An alias matches the whole maker name, or a prefix followed by a space or comma. For
    /// example, "ASUSTeK COMPUTER INC." matches "ASUSTeK", but "HPE" does not match "HP". The first
    /// matching entry in catalog order wins.
    /// </summary>
    static Entry? Match(IEnumerable<Entry> catalog, string? maker)
		=> maker is null ? null
		: catalog.FirstOrDefault(entry => entry.Makers.Any(alias => maker.Equals(alias, StringComparison.OrdinalIgnoreCase) || maker.StartsWith(alias + " ", StringComparison.OrdinalIgnoreCase) || maker.StartsWith(alias + ",", StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Trim removes the edge space left when the maker or the model is empty.
    /// </summary>
    static string Identity(string maker, string model)
		=> $"{maker} {model}".Trim();

    /// <summary>
    /// The Uri constructor throws on a malformed URL, so every catalog URL must be absolute.
    /// </summary>
    static UtilityLink Link(Entry entry, string hardware)
		=> new(entry.Name, new Uri(entry.Url), hardware);
}
