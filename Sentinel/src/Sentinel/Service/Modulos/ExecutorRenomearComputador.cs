using System.Diagnostics;
using Sentinel.Core.Armazenamento;
using Sentinel.Core.Modelos;

namespace Sentinel.Service.Modulos;

/// <summary>
/// Ação <c>rename_computer</c>: troca o NOME do computador no Windows via Rename-Computer
/// do PowerShell. -Force pula o prompt de confirmação, que travaria o agente sem interface.
/// O nome novo só vale após o próximo reinício do Windows; o reinício não é feito aqui.
/// </summary>
public sealed class ExecutorRenomearComputador : IExecutorAcaoRemota
{
    private readonly ILogger<ExecutorRenomearComputador> _log;

    public string Tipo => "rename_computer";

    public ExecutorRenomearComputador(ILogger<ExecutorRenomearComputador> log)
    {
        _log = log;
    }

    public async Task<ResultadoAcaoRemota> ExecutarAsync(AcaoRemota acao, CancellationToken ct)
    {
        var novoNome = acao.LerTexto("new_name");
        // The rejected value is echoed back in the error so it shows up on the dashboard.
        if (string.IsNullOrWhiteSpace(novoNome) || !NomeValido(novoNome))
        {
            return ResultadoAcaoRemota.Erro("Nome de computador inválido para o Windows: '" + novoNome + "'.");
        }

        // The comparison ignores case, as Windows does, so asking for the current name succeeds
        // without starting PowerShell.
        if (string.Equals(Environment.MachineName, novoNome, StringComparison.OrdinalIgnoreCase))
        {
            _log.LogInformation("Renomeação ignorada - o computador já se chama '{Nome}'.", novoNome);
            return ResultadoAcaoRemota.Ok();
        }

        var psi = new ProcessStartInfo
        {
            FileName = "powershell.exe",
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardError = true
        };
        // ArgumentList quotes each argument separately, so the command text arrives as a single
        // argument after -Command.
        psi.ArgumentList.Add("-NoProfile");
        psi.ArgumentList.Add("-NonInteractive");
        psi.ArgumentList.Add("-Command");

        // Nome validado acima (A-Za-z0-9- apenas): seguro inlinear entre aspas simples numa
        // string literal do PowerShell.
        psi.ArgumentList.Add("Rename-Computer -NewName '" + novoNome + "' -Force");

        using var processo = Process.Start(psi)
            ?? throw new InvalidOperationException("Não foi possível iniciar o PowerShell.");
        // Stderr is read to the end before waiting for exit; waiting first could block if the
        // error pipe filled up.
        var erro = await processo.StandardError.ReadToEndAsync(ct);
        await processo.WaitForExitAsync(ct);

        // Stdout is not redirected; only the exit code and stderr decide the result.
        if (processo.ExitCode != 0)
        {
            return ResultadoAcaoRemota.Erro(string.IsNullOrWhiteSpace(erro)
                ? $"Rename-Computer saiu com código {processo.ExitCode}."
                : erro.Trim());
        }

        _log.LogInformation("Computador renomeado para '{Nome}' - efetivo no próximo reinício.", novoNome);
        // Guarda o nome novo como pendente até o próximo reinício.
        EstadoAgenteStore.Atualizar(e => e.RenomeacaoPendenteReinicio = novoNome);
        return ResultadoAcaoRemota.Ok();
    }

    /// <summary>
    /// Nome NetBIOS: no máximo 15 caracteres, apenas letras, dígitos e hífen.
    /// </summary>
    private static bool NomeValido(string nome)
    {
        // Example: a 15-character name such as ABCDEFGHIJKLMN1 passes; 16 characters, spaces,
        // underscores or dots fail.
        return nome.Length is > 0 and <= 15
            && System.Text.RegularExpressions.Regex.IsMatch(nome, "^[A-Za-z0-9-]+$");
    }
}
