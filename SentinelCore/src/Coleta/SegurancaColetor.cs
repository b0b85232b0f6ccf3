using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net.NetworkInformation;
using Microsoft.Extensions.Logging;
using Sentinel.Core.Modelos;

namespace Sentinel.Core.Coleta;

/// <summary>
/// Postura de segurança via WMI/COM — queries leves, sem nova dependência. Antivírus e
/// criptografia de disco degradam para "indeterminado" (null) quando o SO não expõe o dado.
/// </summary>
public sealed class SegurancaColetor : ISegurancaColetor
{
    private readonly ILogger<SegurancaColetor> _log;

    public SegurancaColetor(ILogger<SegurancaColetor> log)
    {
        _log = log;
    }

    public Task<SegurancaInfo> ColetarAsync(CancellationToken ct = default)
    {
        return Task.Run(() =>
        {
            var (nome, ativo, atualizado) = LerAntivirus();
            return new SegurancaInfo
            {
                AntivirusNome = nome,
                AntivirusAtivo = ativo,
                AntivirusAtualizado = atualizado,
                AtualizacoesPendentes = ContarAtualizacoesPendentes(),
                FirewallAtivo = LerFirewall(),
                DiscoCriptografado = LerCriptografiaDisco(),
            };
        }, ct);
    }

    /// <summary>
    /// Antivírus via SecurityCenter2. Decodifica productState nos 3 bytes úteis
    /// ([produto][estado][assinatura]): ativo = byte de estado ∈ {0x10,0x11};
    /// atualizado = byte de assinatura = 0x00. Sem registro no SecurityCenter2 → indeterminado.
    /// </summary>
    private (string? Nome, bool? Ativo, bool? Atualizado) LerAntivirus()
    {
        var item = Wmi.Primeiro(
            "SELECT displayName, productState FROM AntiVirusProduct",
            i => new { Nome = Wmi.Texto(i, "displayName"), Estado = Wmi.Inteiro(i, "productState") },
            "root\\SecurityCenter2");

        // A product with no name or no state is treated as having no data, not as an inactive
        // antivirus.
        if (item?.Nome == null || item.Estado == null)
            return (null, null, null);

        try
        {
            // Hex padded to six digits so the state and signature bytes sit at fixed positions;
            // for example 397568 gives "061100", state "11" active, signature "00" up to date.
            var p = Convert.ToString(item.Estado.Value, 16).PadLeft(6, '0');
            bool ativo = p[2..4] is "10" or "11";
            bool atualizado = p[4..6] == "00";
            return (item.Nome, ativo, atualizado);
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "productState do antivírus em formato inesperado: {Estado}", item.Estado);
            return (item.Nome, null, null);
        }
    }

    /// <summary>Atualizações pendentes via Windows Update Agent (COM). 0 legítimo, null se indisponível.</summary>
    private int? ContarAtualizacoesPendentes()
    {
        try
        {
            var tipo = Type.GetTypeFromProgID("Microsoft.Update.Session");
            // Returns null rather than 0 when the COM class is missing, so "no updates" stays
            // distinct from "unknown".
            if (tipo == null) return null;
            dynamic session = Activator.CreateInstance(tipo)!;
            dynamic searcher = session.CreateUpdateSearcher();
            // Counts updates that are not installed and not hidden; the search can take a while,
            // which is why it runs inside Task.Run.
            dynamic resultado = searcher.Search("IsInstalled=0 and IsHidden=0");
            return (int)resultado.Updates.Count;
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Contagem de atualizações pendentes indisponível.");
            return null;
        }
    }

    /// <summary>Firewall via COM HNetCfg.FwPolicy2: ligado se algum perfil tem FirewallEnabled=true. Indisponível → indeterminado.</summary>
    private bool? LerFirewall()
    {
        try
        {
            var tipo = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
            if (tipo == null) return null;
            dynamic policy = Activator.CreateInstance(tipo)!;
            foreach (int perfil in new[] { 1, 2, 4 }) // 1=Domain 2=Private 4=Public — qualquer um ligado conta
                if ((bool)policy.FirewallEnabled[perfil]) return true;
            return false;
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Estado do firewall indisponível.");
            return null;
        }
    }

    /// <summary>BitLocker via MicrosoftVolumeEncryption no drive do sistema. ProtectionStatus: 1=protegido, 0=desprotegido; indisponível → null.</summary>
    private bool? LerCriptografiaDisco()
    {
        // Takes the system drive root without its backslash to match DriveLetter; "C:" is used
        // when no root can be derived.
        var drive = Path.GetPathRoot(Environment.SystemDirectory)?.TrimEnd('\\') ?? "C:";
        var status = Wmi.Primeiro(
            $"SELECT ProtectionStatus FROM Win32_EncryptableVolume WHERE DriveLetter = '{drive}'",
            i => Wmi.Inteiro(i, "ProtectionStatus"),
            "root\\CIMV2\\Security\\MicrosoftVolumeEncryption");
        // Any other ProtectionStatus value, or no matching volume, yields null.
        return status switch { 0 => false, 1 => true, _ => null };
    }

    /// <summary>
    /// Discos fixos com espaço — disco cheio para a máquina (log, swap).
    /// Envia todos com dado válido.
    /// </summary>
    public Task<IReadOnlyList<DiscoInfo>> ColetarDiscosAsync(CancellationToken ct = default)
    {
        return Task.Run<IReadOnlyList<DiscoInfo>>(() =>
        {
            try
            {
                return [.. DriveInfo.GetDrives()
                    .Where(d => d.IsReady && d.DriveType == DriveType.Fixed && d.TotalSize > 0)
                    .Select(d => new DiscoInfo
                    {
                        Unidade = d.Name.TrimEnd('\\'),                       // "C:"
                        UsadoPercent = Math.Round((1.0 - (double)d.AvailableFreeSpace / d.TotalSize) * 100, 1),
                        LivreGb = Math.Round(d.AvailableFreeSpace / (1024.0 * 1024 * 1024), 1),
                        TotalGb = Math.Round(d.TotalSize / (1024.0 * 1024 * 1024), 1),
                    })];
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "Leitura de discos falhou.");
                // Any failure drops the whole list rather than sending a partial one.
                return [];
            }
        }, ct);
    }

    /// <summary>
    /// Top processos por memória — quem trava a máquina é o processo que come. Só nome, CPU e
    /// memória (top <paramref name="quantidade"/>): nunca caminho/caption/parâmetros de linha de
    /// comando — podem carregar segredos.
    /// </summary>
    public Task<IReadOnlyList<ProcessoInfo>> ColetarTopProcessosAsync(
        int quantidade = 5, CancellationToken ct = default)
    {
        return Task.Run<IReadOnlyList<ProcessoInfo>>(() =>
        {
            // Starts empty so the finally block can run even when GetProcesses throws.
            Process[] processos = [];
            try
            {
                processos = Process.GetProcesses();
                return [.. processos
                    .Select(p => new { Processo = p, Memoria = MemoriaSegura(p) })
                    .OrderByDescending(x => x.Memoria)
                    .Take(quantidade)
                    .Select(x => new ProcessoInfo
                    {
                        Nome = NomeSeguro(x.Processo),
                        CpuSegundos = Math.Round(CpuSeguro(x.Processo), 1),
                        MemoriaMb = Math.Round(x.Memoria / (1024.0 * 1024), 0),
                    })];
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "Leitura de processos falhou.");
                return [];
            }
            finally
            {
                // Cada Process instanciado por GetProcesses segura um handle: descarta todos
                // (processos efêmeros ou de outra sessão podem falhar no Dispose).
                foreach (var p in processos)
                {
                    try { p.Dispose(); } catch { /* sem acesso */ }
                }
            }
        }, ct);
    }

    private static long MemoriaSegura(Process processo)
    {
        // Processes that have exited or are denied report 0 and sink to the bottom of the ranking
        // instead of aborting the collection.
        try { return processo.WorkingSet64; }
        catch { return 0; }
    }

    private static double CpuSeguro(Process processo)
    {
        // CPU time is cumulative since the process started, not a current usage rate; 0 when
        // access is denied.
        try { return processo.TotalProcessorTime.TotalSeconds; }
        catch { return 0; }
    }

    private static string NomeSeguro(Process processo)
    {
        try { return $"{processo.ProcessName}.exe"; }
        catch { return "(desconhecido)"; }
    }
}
