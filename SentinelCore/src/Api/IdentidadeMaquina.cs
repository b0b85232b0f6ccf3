namespace Sentinel.Core.Api;

// Identidade da máquina na API AD: hostname + serial.
public sealed class IdentidadeMaquina : IIdentidadeMaquina
{
    public string Hostname { get; }
    public string Serial { get; }

    /// <summary>
    /// Values are stored as given; no validation or trimming happens here.
    /// </summary>
    public IdentidadeMaquina(string hostname, string serial)
    {
        Hostname = hostname;
        Serial = serial;
    }
}
