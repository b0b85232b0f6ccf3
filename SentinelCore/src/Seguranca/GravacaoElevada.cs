using System.ComponentModel;
using System.Diagnostics;

namespace Sentinel.Core.Seguranca;

/// <summary>
/// Gravador-auxiliar: reabre o próprio executável com "Executar como administrador" (UAC) e um
/// verbo (<c>provisionamento &lt;json&gt; [imagem]</c>, <c>configuracao-local &lt;json&gt;</c>); o
/// processo elevado grava na pasta protegida e sai com código 0 se deu certo.
/// </summary>
public static class GravacaoElevada
{
    public enum Resultado
    {
        Ok,

        /// <summary>O usuário recusou o pedido do UAC.</summary>
        Cancelado,

        Falhou,
    }

    /// <summary>ERROR_CANCELLED: o usuário disse "Não" no UAC.</summary>
    private const int ErroCancelado = 1223;

    private static readonly TimeSpan EsperaMaxima = TimeSpan.FromMinutes(2);

    /// <summary>Arquivo novo na pasta temporária do usuário (gravável sem elevar).</summary>
    public static string ArquivoTemporario(string extensao) =>
        Path.Combine(Path.GetTempPath(), $"sentinel_{Guid.NewGuid():N}{extensao}");

    public static Resultado Executar(string[] argumentos)
    {
        try
        {
            var exe = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(exe)) return Resultado.Falhou;

            using var processo = Process.Start(new ProcessStartInfo(exe)
            {
                UseShellExecute = true,
                Verb = "runas",
                Arguments = string.Join(' ', argumentos.Select(a => "\"" + a + "\"")),
            });
            if (processo is null || !processo.WaitForExit(EsperaMaxima)) return Resultado.Falhou;
            return processo.ExitCode == 0 ? Resultado.Ok : Resultado.Falhou;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ErroCancelado)
        {
            return Resultado.Cancelado;
        }
        catch
        {
            return Resultado.Falhou;
        }
    }
}
