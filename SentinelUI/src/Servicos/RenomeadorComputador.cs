using System;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Sentinel.UI.Servicos;

/// <summary>
/// Renomeia o computador com o patrimônio do equipamento.
/// </summary>
/// <remarks>
/// <para>
/// O <c>Rename-Computer</c> roda num processo oculto de PowerShell elevado (um único UAC).
/// </para>
/// <para>
/// Nomes NetBIOS: só 0-9, A-Z e hifen, até 15 caracteres, sem hifen nas pontas. O sanitizador
/// remove acento ("ESTAÇÃO" → "ESTACAO") e devolve o que sobrar do conteúdo alfanumérico,
/// já colado e em maiúsculas.
/// </para>
/// </remarks>
public static class RenomeadorComputador
{
    private const int ErroCancelado = 1223;
    private const int TamanhoMaximoNetBios = 15;

    public enum Resultado
    {
        Renomeado,
        JaEstavaCorreto,
        CanceladoPeloUsuario,
        Falhou
    }

    /// <summary>Nome NetBIOS-seguro a partir do patrimônio (ex.: "IRE 33.4.001" → "IRE334001").</summary>
    public static string Sanitizar(string patrimonio)
    {
        // Accented vowels and Ç are folded to ASCII first; everything outside A-Z, 0-9 and hyphen
        // is then removed.
        var alfa = Regex.Replace(
            Regex.Replace(
                Regex.Replace(
                    Regex.Replace(
                        Regex.Replace(
                            Regex.Replace(patrimonio.Trim().ToUpperInvariant(), "[ÁÀÃÂÄ]", "A"),
                            "[ÉÈÊË]", "E"),
                        "[ÍÌÎÏ]", "I"),
                    "[ÓÒÕÔÖ]", "O"),
                "[ÚÙÛÜ]", "U")
            .Replace('Ç', 'C'),
            "[^A-Z0-9-]", "");

        // The length is cut to 15 before trimming hyphens, so a hyphen left at the cut point is
        // also removed; the result can be shorter than 15 or empty.
        if (alfa.Length > TamanhoMaximoNetBios)
        {
            alfa = alfa.Substring(0, TamanhoMaximoNetBios);
        }

        return alfa.Trim('-');
    }

    public static Resultado Renomear(string novoNome)
    {
        // The comparison ignores case because NetBIOS names are case-insensitive, so no UAC prompt
        // appears when only the case differs.
        if (string.Equals(Environment.MachineName, novoNome, StringComparison.OrdinalIgnoreCase))
        {
            return Resultado.JaEstavaCorreto;
        }

        try
        {
            // Single quotes of any style are doubled so the name stays inside the PowerShell
            // single-quoted literal.
            var comando = $"Rename-Computer -NewName '{Regex.Replace(novoNome ?? "", "['‘’‚‛]", "$0$0")}' -Force";
            var psi = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = "-NoProfile -WindowStyle Hidden -EncodedCommand " +
                            Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(comando)),
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            };

            using var processo = Process.Start(psi);
            processo?.WaitForExit();
            // A null process, or any non-zero exit code, counts as a failure.
            return processo is { ExitCode: 0 }
                ? Resultado.Renomeado
                : Resultado.Falhou;
        }
        catch (System.ComponentModel.Win32Exception win) when (win.NativeErrorCode == ErroCancelado)
        {
            return Resultado.CanceladoPeloUsuario;
        }
        catch
        {
            return Resultado.Falhou;
        }
    }
}
