using System.Diagnostics;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using Sentinel.Core.Api;
using Sentinel.Core.Armazenamento;

namespace Sentinel.Core.Atualizacao;

/// <summary>
/// Auto-atualização: o pacote publicado (<c>GET /api/agent/download</c>) é um ZIP da pasta de
/// instalação, conferido pelo SHA-256 de <c>latest-version</c> e guardado no diretório compartilhado.
/// Aplicar = um script PowerShell destacado espera este processo sair, para o serviço, extrai o
/// ZIP sobre a pasta do executável e inicia de novo.
/// </summary>
public sealed class AutoAtualizador : IAutoAtualizador
{
    private readonly ISentinelApiClient _api;
    private readonly ILogger<AutoAtualizador> _log;

    public AutoAtualizador(ISentinelApiClient api, ILogger<AutoAtualizador> log)
    {
        _api = api;
        _log = log;
    }

    /// <summary>Versão do executável do processo (nunca da Core).</summary>
    public string VersaoAtual { get; } = LerVersaoDoProcesso();

    public bool AtualizacaoPendente
    {
        get
        {
            var estado = EstadoAgenteStore.Ler();
            return estado.AtualizacaoPendente
                && MaisNova(estado.VersaoPendente) is { } versao
                && File.Exists(CaminhoPacote(versao));
        }
    }

    public async Task<bool> VerificarEBaixarAsync(CancellationToken ct = default)
    {
        try
        {
            ProgressoAtualizacao.Reportar("verificando", null, 0, "Consultando a versão publicada.");
            var (sucesso, versaoPublicada, sha256, _, _) = await _api.BuscarVersaoDisponivelAsync(ct);
            if (!sucesso)
            {
                ProgressoAtualizacao.Reportar("erro", null, 0, "Não foi possível consultar a versão publicada.");
                return false;
            }

            if (MaisNova(versaoPublicada) is not { } versao)
            {
                return false;
            }
            if (string.IsNullOrWhiteSpace(sha256))
            {
                ProgressoAtualizacao.Reportar("erro", versao, 0, "O servidor não publicou o SHA-256 do pacote.");
                return false;
            }

            var pacote = CaminhoPacote(versao);
            var faixa = -1;
            var baixou = await _api.BaixarAtualizacaoAsync(pacote, ct, percentual =>
            {
                // Reporta a cada 25%, não a cada bloco lido.
                if (percentual / 25 <= faixa) return;
                faixa = percentual / 25;
                ProgressoAtualizacao.Reportar("baixando", versao, percentual, "Baixando a atualização.");
            });
            if (!baixou)
            {
                ProgressoAtualizacao.Reportar("erro", versao, 0, "O download da atualização falhou.");
                return false;
            }

            if (!Sha256Confere(pacote, sha256))
            {
                // Pacote corrompido ou adulterado: apaga, para não retomar em cima dele.
                File.Delete(pacote);
                _log.LogWarning("Pacote {Versao} não confere com o SHA-256 publicado - descartado.", versao);
                ProgressoAtualizacao.Reportar("erro", versao, 0, "O pacote baixado não confere com o SHA-256 publicado.");
                return false;
            }

            EstadoAgenteStore.Atualizar(e =>
            {
                e.AtualizacaoPendente = true;
                e.VersaoPendente = versao;
                e.AtualizacaoBaixadaEmUtc = DateTime.UtcNow;
            });
            ProgressoAtualizacao.Reportar("baixado", versao, 100, "Atualização baixada.");
            _log.LogInformation("Atualização {Versao} baixada e conferida.", versao);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _log.LogWarning(ex, "Verificação de atualização falhou.");
            ProgressoAtualizacao.Reportar("erro", null, 0, ex.Message);
            return false;
        }
    }

    public bool AplicarSePendente(string? nomeServicoWindows = null)
    {
        if (!AtualizacaoPendente) return false;
        try
        {
            var pacote = CaminhoPacote(MaisNova(EstadoAgenteStore.Ler().VersaoPendente)!);
            var script = Path.Combine(Path.GetTempPath(), $"sentinel_atualizar_{Guid.NewGuid():N}.ps1");
            var servico = !string.IsNullOrWhiteSpace(nomeServicoWindows);
            File.WriteAllLines(script,
            [
                $"while (Get-Process -Id {Environment.ProcessId} -ErrorAction SilentlyContinue) {{ Start-Sleep -Seconds 1 }}",
                servico ? $"sc.exe stop {Aspas(nomeServicoWindows!)} | Out-Null; Start-Sleep -Seconds 2" : "",
                // A bandeja roda da mesma pasta: fechada aqui, ela mesma se reabre depois.
                "Get-Process -Name 'Sentinel' -ErrorAction SilentlyContinue | Stop-Process -Force -ErrorAction SilentlyContinue",
                $"Expand-Archive -LiteralPath {Aspas(pacote)} -DestinationPath {Aspas(AppContext.BaseDirectory)} -Force",
                servico
                    ? $"sc.exe start {Aspas(nomeServicoWindows!)} | Out-Null"
                    : $"Start-Process -FilePath {Aspas(Environment.ProcessPath ?? "")}",
                $"Remove-Item -LiteralPath {Aspas(pacote)}, {Aspas(script)} -Force -ErrorAction SilentlyContinue",
            ]);

            Process.Start(new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"{script}\"",
                UseShellExecute = false,
                CreateNoWindow = true,
            });

            EstadoAgenteStore.Atualizar(e =>
            {
                e.AtualizacaoPendente = false;
                e.AtualizacaoForcada = false;
                e.TentativasAplicarAtualizacao = 0;
            });
            return true;
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Falha ao aplicar a atualização - nova tentativa no próximo ciclo.");
            EstadoAgenteStore.Atualizar(e => e.TentativasAplicarAtualizacao++);
            ProgressoAtualizacao.Reportar("erro", null, 0, ex.Message);
            return false;
        }
    }

    /// <summary>A versão normalizada, se for maior que a atual; senão null.</summary>
    private string? MaisNova(string? versao) =>
        Version.TryParse(versao, out var nova) && Version.TryParse(VersaoAtual, out var atual) && nova > atual
            ? nova.ToString()
            : null;

    private static string CaminhoPacote(string versao) => DiretorioCompartilhado.Arquivo($"sentinel_{versao}.zip");

    private static bool Sha256Confere(string caminho, string esperado)
    {
        using var arquivo = File.OpenRead(caminho);
        return Convert.ToHexString(SHA256.HashData(arquivo)).Equals(esperado.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private static string Aspas(string valor) => "'" + valor.Replace("'", "''") + "'";

    private static string LerVersaoDoProcesso()
    {
        try
        {
            var caminho = Environment.ProcessPath;
            return !string.IsNullOrWhiteSpace(caminho)
                ? FileVersionInfo.GetVersionInfo(caminho).FileVersion ?? "0.0.0.0"
                : "0.0.0.0";
        }
        catch
        {
            return "0.0.0.0";
        }
    }
}
