using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using Sentinel.Core.Modelos;
using Windows.Networking.Connectivity;

namespace Sentinel.Core.Coleta.Localizacao;

/// <summary>
/// Impressão determinística da rede: hashes (sem salt) do MAC do gateway e do SSID. Mesmas entradas
/// dão o mesmo hash em qualquer máquina, sem espelhar identificadores reais. O backend faz match exato
/// contra endereços operacionais cadastrados.
/// </summary>
public sealed class ImpressaoRedeColetor : IImpressaoRedeColetor
{
    /// <summary>Prefixo versionado do domínio do hash.</summary>
    public const string PrefixoHash = "sentinel-rede-v1";

    /// <summary>Adaptadores cuja descrição/nome contém um destes textos são ignorados (virtuais/VPN/UWP de VPN).</summary>
    private static readonly string[] AdaptadoresIgnorados =
    {
        "virtual", "vmware", "hyper-v", "virtualbox", "vbox", "tap-", "tap ",
        "wireguard", "tailscale", "zerotier", "openvpn", "fortinet", "forticlient",
        "anyconnect", "cisco", "globalprotect", "pangp", "wintun", "loopback",
        "bluetooth", "wan miniport", "teredo", "isatap",
    };

    private readonly ILogger<ImpressaoRedeColetor> _log;

    public ImpressaoRedeColetor(ILogger<ImpressaoRedeColetor> log) => _log = log;

    [System.Runtime.InteropServices.DllImport("iphlpapi.dll", ExactSpelling = true)]
    private static extern int SendARP(uint destIp, uint srcIp, byte[] macAddr, ref uint physAddrLen);

    /// <summary>Hash estável de um valor da rede (<c>tipo</c> = "gw" ou "ssid").</summary>
    public static string Hash(string tipo, string valor)
        => Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes($"{PrefixoHash}|{tipo}|{valor}"))).ToLowerInvariant();

    /// <summary>MAC em minúsculas, octetos em dois dígitos, separador ':' ("00:1b:63:84:45:e6").</summary>
    public static string NormalizarMac(byte[] mac)
        => string.Join(':', mac.Select(b => b.ToString("x2")));

    public async Task<ImpressaoRedeInfo?> ColetarAsync(CancellationToken ct = default)
    {
        // APIs bloqueantes do sistema (rede/ARP/UWP podem esperar em rede cortada);
        // limite de tempo para que ficam isolado e não afete o resto do inventário.
        try
        {
            var tarefa = Task.Run(Coletar, ct);
            // After the 5-second limit the work in Coletar keeps running in the background; its
            // result is simply not used.
            if (await Task.WhenAny(tarefa, Task.Delay(TimeSpan.FromSeconds(5), ct)) != tarefa)
            {
                _log.LogDebug("Impressão de rede excedeu o tempo - ignorada neste ciclo.");
                return null;
            }

            return await tarefa;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Falha ao coletar impressão de rede.");
            return null;
        }
    }

    private ImpressaoRedeInfo? Coletar()
    {
        // Sorted sets with ordinal order remove duplicates and give the same order on every run,
        // so the same network always yields the same arrays.
        var gateways = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var gateway in GatewaysFisicos())
        {
            var mac = MacPorArp(gateway);
            if (mac is not null)
                gateways.Add(Hash("gw", mac));
        }

        var ssids = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var ssid in SsidsConectados())
            ssids.Add(Hash("ssid", ssid));

        // Returns null when neither a gateway MAC nor an SSID was found, rather than an empty
        // fingerprint.
        if (gateways.Count == 0 && ssids.Count == 0)
            return null;

        return new ImpressaoRedeInfo
        {
            GatewayHashes = [.. gateways],
            SsidHashes = [.. ssids],
            Versao = 1,
        };
    }

    /// <summary>Gateways com rota e adaptador físico ativo, ignorando virtuais/VPN.</summary>
    private static IEnumerable<IPAddress> GatewaysFisicos()
    {
        foreach (var interfaceRede in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (interfaceRede.OperationalStatus != OperationalStatus.Up)
                continue;

            var tipo = interfaceRede.NetworkInterfaceType;
            if (tipo is NetworkInterfaceType.Ppp or NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) // NOSONAR — filtro de rede virtual
                continue;

            // Matching is by lowercase substring over description and name; an adapter that merely
            // contains "cisco" or "virtual" is left out as well.
            var identificacao = $"{interfaceRede.Description} {interfaceRede.Name}".ToLowerInvariant();
            if (AdaptadoresIgnorados.Any(identificacao.Contains))
                continue;

            foreach (var gateway in interfaceRede.GetIPProperties().GatewayAddresses)
            {
                var ip = gateway.Address;
                if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !ip.Equals(IPAddress.Any))
                    yield return ip;
            }
        }
    }

    /// <summary>MAC do gateway pela tabela ARP do Windows; null se não resolver.</summary>
    private string? MacPorArp(IPAddress ip)
    {
        try
        {
            // SendARP espera bytes em ordem de rede; o inteiro segue a convenção native-endian
            // (little-endian), por isso a leitura como inteiro usa o endianness da plataforma.
            var destino = BitConverter.ToUInt32(ip.GetAddressBytes());
            var mac = new byte[6];
            uint tamanho = (uint)mac.Length;
            // An all-zero MAC or a length other than 6 is treated as unresolved.
            if (SendARP(destino, 0, mac, ref tamanho) != 0 || tamanho != 6 || mac.All(b => b == 0))
                return null;

            return NormalizarMac(mac);
        }
        catch (Exception ex)
        {
            _log.LogTrace(ex, "ARP do gateway falhou.");
            return null;
        }
    }

    /// <summary>SSIDs das redes Wi-Fi conectadas segundo o WLAN AutoConfig via UWP <see cref="NetworkInformation"/>.</summary>
    private IEnumerable<string> SsidsConectados()
    {
        List<string> ssids = new();
        try
        {
            foreach (var profile in NetworkInformation.GetConnectionProfiles())
            {
                if (!profile.IsWlanConnectionProfile)
                    continue;
                // Profiles with no connectivity are skipped, so an SSID still listed after
                // dropping off does not enter the fingerprint.
                if (profile.GetNetworkConnectivityLevel() == NetworkConnectivityLevel.None)
                    continue;

                var ssid = profile.WlanConnectionProfileDetails?.GetConnectedSsid();
                if (!string.IsNullOrEmpty(ssid))
                    ssids.Add(ssid);
            }
        }
        catch (Exception ex)
        {
            _log.LogTrace(ex, "SSID indisponível.");
        }

        return ssids;
    }
}
