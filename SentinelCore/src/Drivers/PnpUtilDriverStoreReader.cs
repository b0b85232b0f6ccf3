namespace Sentinel.Core.Drivers;

using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Xml.Linq;

/// <summary>
/// Lit le magasin de pilotes Windows par <c>pnputil /enum-drivers /format xml</c>. La sortie
/// est lue en UTF-8, et une durée limitée empêche un pnputil figé de bloquer l'appel.
/// </summary>
public sealed class PnpUtilDriverStoreReader : IDriverStoreReader
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(45);

    /// <exception cref="TimeoutException">La sortie n'arrive pas dans le délai.</exception>
    /// <exception cref="System.Xml.XmlException">La sortie rendue n'est pas lisible.</exception>
    public IReadOnlyList<DriverPackage> ReadPackages()
    {
        using var process = new Process();
        process.StartInfo = new ProcessStartInfo
        {
            FileName = Path.Combine(Environment.SystemDirectory, "pnputil.exe"),
            Arguments = "/enum-drivers /format xml",
            UseShellExecute = false,
            RedirectStandardOutput = true,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
        };
        process.Start();
        // Reading starts before waiting, so a full output pipe cannot stall pnputil and leave
        // WaitForExit waiting on it.
        var output = process.StandardOutput.ReadToEndAsync();
        // Each wait gets the full 45 seconds, so the worst case is about 90 seconds before the
        // timeout.
        if (!process.WaitForExit(Timeout) || !output.Wait(Timeout))
        {
            try
            {
                // The kill can fail if the process has already exited; the timeout is thrown
                // either way.
                process.Kill(entireProcessTree: true);
            }
            catch (Exception exception) when (exception is InvalidOperationException or Win32Exception)
            {
            }

            throw new TimeoutException("pnputil n'a pas répondu à temps.");
        }

        return Parse(output.Result);
    }

    /// <summary>
    /// Découpe la sortie XML de pnputil. Chaque <c>Driver</c> dit un nom publié, un nom
    /// d'origine, un constructeur, une classe d'appareil et une version dont le format est
    /// <c>MM/jj/aaaa</c>, une espace, le numéro de version. Un pilote sans nom publié est
    /// ignoré, une version sans date en tête est gardée telle quelle.
    /// </summary>
    /// <exception cref="System.Xml.XmlException">La sortie n'est pas du XML.</exception>
    public static IReadOnlyList<DriverPackage> Parse(string xml)
    {
        var document = XDocument.Parse(xml);
        var packages = new List<DriverPackage>();
        foreach (var element in document.Descendants("Driver"))
        {
            var published = element.Attribute("DriverName")?.Value;
            // The published name is the key pnputil accepts, so an entry without one is skipped.
            if (string.IsNullOrWhiteSpace(published))
            {
                continue;
            }

            var raw = element.Element("DriverVersion")?.Value?.Trim() ?? string.Empty;
            // For "06/21/2006 10.0.19041.1" the space is at index 10, giving date 21 June 2006 and
            // version "10.0.19041.1".
            var separator = raw.IndexOf(' ');
            DateTime? date = null;
            var version = raw;
            // An invariant culture and a fixed month-first format keep parsing independent of the
            // machine's regional settings; if no date is found, the whole text is kept as the
            // version.
            if (separator > 0 && DateTime.TryParseExact(
                raw[..separator], "MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var parsed))
            {
                date = parsed;
                version = raw[(separator + 1)..].Trim();
            }

            packages.Add(new DriverPackage(
                published.Trim(),
                element.Element("OriginalName")?.Value?.Trim() ?? string.Empty,
                element.Element("ProviderName")?.Value?.Trim() ?? string.Empty,
                element.Element("ClassName")?.Value?.Trim() ?? string.Empty,
                date,
                version));
        }

        return packages;
    }
}
