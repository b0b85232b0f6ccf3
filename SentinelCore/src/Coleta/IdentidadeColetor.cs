using System.Net.NetworkInformation;
using System.Net.Sockets;
using Sentinel.Core.Api;
using Sentinel.Core.Armazenamento;
using Sentinel.Core.Coleta.Localizacao;
using Sentinel.Core.Modelos;

namespace Sentinel.Core.Coleta;

/// <summary>Identidade da máquina: nome, serial, patrimônio, sistema (WMI), IP e MAC da interface de saída.</summary>
public sealed class IdentidadeColetor : IIdentidadeColetor
{
    private readonly IIdentidadeMaquina _identidade;

    public IdentidadeColetor(IIdentidadeMaquina identidade)
    {
        _identidade = identidade;
    }

    public Task<MaquinaInfo> ColetarAsync(CancellationToken ct = default) => Task.Run(() =>
    {
        var sistema = Wmi.Primeiro("SELECT Caption, LastBootUpTime FROM Win32_OperatingSystem",
            i => new { Nome = Wmi.Texto(i, "Caption"), Boot = Wmi.Data(i, "LastBootUpTime") });
        var computador = Wmi.Primeiro("SELECT Domain, UserName FROM Win32_ComputerSystem",
            i => new { Dominio = Wmi.Texto(i, "Domain"), Usuario = Wmi.Texto(i, "UserName") });
        var (ip, mac) = LerRede();

        return new MaquinaInfo
        {
            Hostname = _identidade.Hostname,
            Serial = _identidade.Serial,
            Patrimonio = PatrimonioStore.Ler(),
            SistemaOperacional = sistema?.Nome,
            Ip = ip,
            Mac = mac,
            Dominio = computador?.Dominio,
            UsuarioLogado = computador?.Usuario,
            UltimoBootUtc = sistema?.Boot,
        };
    }, ct);

    /// <summary>Interface ativa com IPv4, preferindo a que tem gateway (a que sai para a rede).</summary>
    private static (string? Ip, string? Mac) LerRede()
    {
        try
        {
            var interfaces = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                            && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => (Interface: n, Propriedades: n.GetIPProperties()))
                .OrderByDescending(x => x.Propriedades.GatewayAddresses.Count > 0);
            foreach (var (placa, propriedades) in interfaces)
            {
                var ipv4 = propriedades.UnicastAddresses
                    .FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
                if (ipv4 is null) continue;
                var mac = placa.GetPhysicalAddress().GetAddressBytes();
                return (ipv4.Address.ToString(), mac.Length == 0 ? null : ImpressaoRedeColetor.NormalizarMac(mac));
            }
        }
        catch
        {
            // Sem rede legível: IP e MAC ficam sem informação.
        }
        return (null, null);
    }
}
