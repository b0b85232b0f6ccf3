using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Sentinel.UI.Servicos;

/// <summary>
/// Ativação de uma chave de produto dentro do próprio Windows, usando /ipk + /ato do slmgr,
/// ou o changepk quando a edição precisa trocar de Home para Pro.
/// </summary>
public static class AtivadorWindows
{
    /// <summary>
    /// Win32 ERROR_CANCELLED, raised by Process.Start when the user declines the UAC prompt.
    /// </summary>
    private const int ErroCancelado = 1223;

    private static readonly Regex FormatoChave = new(
        @"^[A-Z0-9]{5}(-[A-Z0-9]{5}){4}$", RegexOptions.Compiled);

    /// <summary>
    /// Normaliza a chave: aceita com ou sem hífen, qualquer caixa, e devolve null se não for
    /// uma chave de 25 caracteres válida.
    /// </summary>
    public static string? Normalizar(string? chave)
    {
        if (string.IsNullOrWhiteSpace(chave))
        {
            return null;
        }

        // Keeps only letters and digits, so hyphens, spaces and other separators are dropped
        // before counting; "abcde fghij-..." becomes 25 uppercase characters.
        var limpa = new string(chave.ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
        if (limpa.Length != 25)
        {
            return null;
        }

        // Rebuilds the five groups of five; the regex below then only rejects non-ASCII letters or
        // digits that char.IsLetterOrDigit let through.
        var formatada = string.Join(
            "-", Enumerable.Range(0, 5).Select(i => limpa.Substring(i * 5, 5)));
        return FormatoChave.IsMatch(formatada) ? formatada : null;
    }

    /// <param name="trocarEdicaoHomeParaPro">
    /// Quando true, usa o <c>changepk</c> para trocar a edição para Pro; senão, <c>slmgr /ipk</c> + <c>/ato</c>.
    /// </param>
    public static Resultado Ativar(string chaveDigitada, bool trocarEdicaoHomeParaPro)
    {
        var chave = Normalizar(chaveDigitada);
        if (chave is null)
        {
            return new Resultado(false, "Chave inválida - são 25 caracteres (XXXXX-XXXXX-XXXXX-XXXXX-XXXXX).");
        }
        // A chave é aplicada por um processo oculto elevado (um único UAC); só o resultado,
        // gravado num arquivo da pasta compartilhada, é lido de volta.
        var resultadoArquivo = Sentinel.Core.Armazenamento.DiretorioCompartilhado
            .Arquivo($"ativacao_windows_{Guid.NewGuid():N}.txt");

        // The key is interpolated into the script unquoted, so only a value that passed Normalizar
        // may reach this point.
        var script = trocarEdicaoHomeParaPro
            ? $"$p = Start-Process -FilePath \"$env:SystemRoot\\System32\\changepk.exe\" -ArgumentList '/ProductKey {chave}' -Wait -PassThru; " +
              $"\"changepk terminou (codigo $($p.ExitCode)). Se a chave for aceita, o Windows reinicia para concluir a troca para Pro.\" | Out-File -Encoding utf8 '{resultadoArquivo}'"
            : $"$s = \"$env:SystemRoot\\System32\\slmgr.vbs\"; " +
              $"$a = cscript //nologo $s /ipk {chave} 2>&1 | Out-String; " +
              $"$b = cscript //nologo $s /ato 2>&1 | Out-String; " +
              $"($a.Trim() + \"`n===ATO===`n\" + $b.Trim()) | Out-File -Encoding utf8 '{resultadoArquivo}'";

        try
        {
            // UseShellExecute with Verb "runas" is what triggers elevation; output cannot be
            // redirected this way, which is why the result comes back through a file.
            var pinfo = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -EncodedCommand " +
                            Convert.ToBase64String(
                                System.Text.Encoding.Unicode.GetBytes(script)),
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            };
            using var process = Process.Start(pinfo);
            // Start can return null; in that case there is nothing to wait for and the missing
            // file yields the "no response" message.
            process?.WaitForExit();

            // A missing file means the elevated script never wrote it, for example because it
            // failed before Out-File.
            var saida = File.Exists(resultadoArquivo)
                ? File.ReadAllText(resultadoArquivo).Trim()
                : "";
            // changepk: código 0 conta como sucesso; slmgr: mensagem de êxito na saída do /ato.
            var confirmou = trocarEdicaoHomeParaPro
                ? saida.Contains("codigo 0")
                : AtivacaoConfirmada(saida);
            // O marcador é só para a leitura automática; sai do texto mostrado.
            saida = saida.Replace("===ATO===", "").Trim();
            return new Resultado(confirmou, string.IsNullOrWhiteSpace(saida) ? "Sem resposta do processo de ativação." : saida);
        }
        catch (System.ComponentModel.Win32Exception win) when (win.NativeErrorCode == ErroCancelado)
        {
            return new Resultado(false, "Operação cancelada na janela do Windows (UAC).");
        }
        catch (Exception ex)
        {
            return new Resultado(false, "Falha ao executar a ativação: " + ex.Message);
        }
        finally
        {
            // Runs on every path, including cancellation, so no result file is left in the shared
            // folder; a failed delete is ignored.
            try { File.Delete(resultadoArquivo); } catch { }
        }
    }

    /// <summary>
    /// A ativação conta como feita quando a saída do <c>/ato</c> traz "êxito" ou "successfully".
    /// </summary>
    private static bool AtivacaoConfirmada(string saida)
    {
        // Only text after the marker is checked, so a success word in the /ipk output does not
        // count as activation; 9 is the marker's length.
        var idx = saida.IndexOf("===ATO===", StringComparison.Ordinal);
        var bloco = idx >= 0 ? saida.Substring(idx + 9) : saida;
        return bloco.Contains("êxito", StringComparison.OrdinalIgnoreCase)
            || bloco.Contains("successfully", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Abre um terminal (cmd ou PowerShell) com privilégio de administrador, começando em
    /// C:\Windows\System32.
    /// </summary>
    /// <returns>null quando abriu; senão a mensagem de erro.</returns>
    public static string? AbrirTerminal(bool powershell)
    {
        try
        {
            // Started without waiting; the terminal stays open ("/k", "-NoExit") and this method
            // returns as soon as the launch succeeds.
            var info = new ProcessStartInfo
            {
                FileName = powershell ? "powershell.exe" : "cmd.exe",
                Arguments = powershell ? "-NoExit -NoLogo" : "/k",
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.System)
            };
            Process.Start(info);
            return null;
        }
        catch (System.ComponentModel.Win32Exception win) when (win.NativeErrorCode == ErroCancelado)
        {
            return "Cancelado na janela do Windows (UAC).";
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    public sealed record Resultado(bool Sucesso, string Mensagem);
}
