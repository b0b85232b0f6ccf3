/*
 * Removes the agent from the machine once a local deactivation trigger exists. The module checks
 * for the trigger every cycle, even on installs that were never activated, and hands off to
 * Desativador. Desativador writes a temporary PowerShell script, launches it and exits the
 * process. The script waits for that process to end, then stops and deletes the service, clears
 * per-user Run entries, deletes the program and data folders, and finally deletes itself.
 */
using System.Diagnostics;
using Microsoft.Extensions.Options;
using Sentinel.Core.Armazenamento;
using Sentinel.Core.Configuracao;

namespace Sentinel.Service.Modulos;

/// <summary>
/// Gatilho local de desativação. Quando o arquivo existe, o agente se DESTRÓI.
/// </summary>
public sealed class ModuloDesativacao : ModuloBase
{
    private readonly IOptionsMonitor<SentinelOptions> _opcoes;

    public ModuloDesativacao(IOptionsMonitor<SentinelOptions> opcoes, ILogger<ModuloDesativacao> log)
        : base(log)
    {
        _opcoes = opcoes;
    }

    public override string Nome => "Desativação";
    public override TimeSpan Intervalo => TimeSpan.FromSeconds(_opcoes.CurrentValue.Coleta.DesativacaoSegundos);

    // Último reduto: funciona mesmo sem ativação.
    public override bool ExigeAtivacao => false;

    protected override Task ExecutarCicloAsync(CancellationToken ct)
    {
        // Without the trigger file the cycle does nothing.
        if (!DesativacaoStore.Existe())
        {
            return Task.CompletedTask;
        }
        Desativador.Executar(_opcoes.CurrentValue.NomeServicoWindows, Log);
        return Task.CompletedTask;
    }
}

internal static class Desativador
{
    public static void Executar(string nomeServico, ILogger log)
    {
        try
        {
            log.LogWarning("Gatilho de desativação encontrado - removendo o Sentinel desta máquina.");
            // The PID is written into the script's wait loop, so the service stop and the folder
            // deletion only start after this process has exited.
            var meuPid = Environment.ProcessId;
            // The N format gives 32 hex digits without hyphens; a fresh GUID keeps each attempt's
            // script name distinct.
            var script = Path.Combine(Path.GetTempPath(), $"sentinel_desativar_{Guid.NewGuid():N}.ps1");
            // Lines are joined with CRLF, and the final empty string makes the file end with a
            // line break.
            File.WriteAllText(script, string.Join("\r\n",
                // Mata a interface de bandeja ANTES (senão o exe seguraria o diretório aberto).
                // O -Name 'Sentinel' é independente de configuração.
                @"Get-Process -Name 'Sentinel' -ErrorAction SilentlyContinue | Stop-Process -Force -ErrorAction SilentlyContinue",
                $"while (Get-Process -Id {meuPid} -ErrorAction SilentlyContinue) {{ Start-Sleep -Seconds 1 }}",
                $"sc.exe stop {Aspas(nomeServico)} | Out-Null",
                "Start-Sleep -Seconds 2",
                $"sc.exe delete {Aspas(nomeServico)} | Out-Null",
                // Gatilho de inicialização de cada sessão, varrendo todos os perfis
                @"Get-ChildItem 'Registry::HKEY_USERS' -ErrorAction SilentlyContinue | Where-Object { $_.PSChildName -match '^S-1-5-21-[0-9-]+$' } | ForEach-Object {",
                @"  $runPath = ""Registry::HKEY_USERS\$($_.PSChildName)\Software\Microsoft\Windows\CurrentVersion\Run""",
                "  if (Test-Path $runPath) { Remove-ItemProperty -Path $runPath -Name 'Sentinel' -ErrorAction SilentlyContinue }",
                "}",
                "Start-Sleep -Seconds 1",
                @"Remove-Item -Path 'C:\Program Files\Sentinel' -Recurse -Force -ErrorAction SilentlyContinue",
                @"Remove-Item -Path 'C:\ProgramData\Sentinel' -Recurse -Force -ErrorAction SilentlyContinue",
                $"Remove-Item -Path '{script}' -Force -ErrorAction SilentlyContinue",
                ""));

            // The returned process is not kept or awaited; the script runs on its own after the
            // agent exits.
            Process.Start(new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"{script}\"",
                UseShellExecute = false,
                CreateNoWindow = true
            });

            // Exiting right after the launch is what lets the script's wait loop end. Because this
            // sits inside the try, the catch only runs when something failed before this point.
            Environment.Exit(0);
        }
        catch (Exception ex)
        {
            // The trigger file is left in place, so the next cycle repeats the whole attempt with
            // a new script.
            log.LogError(ex, "Falha ao executar a desativação - será tentada de novo no próximo ciclo.");
        }
    }

    // Literal de aspas simples do PowerShell: o valor nunca é interpretado como comando.
    private static string Aspas(string valor)
    {
        // Doubling single quotes escapes them: O'Brien becomes 'O''Brien', and null becomes an
        // empty literal ''.
        return "'" + (valor ?? string.Empty).Replace("'", "''") + "'";
    }
}
