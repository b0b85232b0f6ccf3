/*
 * Reads and writes named files in the shared directory, each method first turning the bare name
 * into a full path through DiretorioCompartilhado.Arquivo. Ler and Salvar handle JSON with one
 * shared option set, while LerTexto and SalvarTexto handle raw text. Inside the try blocks, read
 * failures become the caller's default or null and write failures become false.
 */
using System.Text.Json;

namespace Sentinel.Core.Armazenamento;

/// <summary>
/// Utilitários de leitura/escrita de JSON em C:\ProgramData\Sentinel usados pelos stores
/// compartilhados entre UI e serviço. Nunca lança exceção ao chamador (best-effort):
/// em caso de erro devolve o padrão/false/null.
/// </summary>
internal static class ArquivoJson
{
    /// <summary>
    /// Case-insensitive matching lets a file whose property casing differs still bind, and
    /// indentation keeps the stored files readable by hand.
    /// </summary>
    private static readonly JsonSerializerOptions Opcoes = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public static T Ler<T>(string nomeArquivo, Func<T> padrao)
    {
        var caminho = DiretorioCompartilhado.Arquivo(nomeArquivo);

        try
        {
            if (!File.Exists(caminho))
            {
                return padrao();
            }

            var json = File.ReadAllText(caminho);
            // A file holding the literal null deserializes to null, so the fallback covers that
            // case too; corrupt JSON lands in the catch and yields the same default.
            return JsonSerializer.Deserialize<T>(json, Opcoes) ?? padrao();
        }
        catch
        {
            return padrao();
        }
    }

    public static bool Salvar<T>(string nomeArquivo, T valor)
    {
        var caminho = DiretorioCompartilhado.Arquivo(nomeArquivo);
        // Content goes to a sibling .tmp file first and is then moved over the target, so a
        // failure during the write leaves the previous file in place instead of a truncated one.
        var caminhoTemp = caminho + ".tmp";

        try
        {
            var json = JsonSerializer.Serialize(valor, Opcoes);
            File.WriteAllText(caminhoTemp, json);
            File.Move(caminhoTemp, caminho, overwrite: true);

            return true;
        }
        catch
        {
            // The leftover temp file is removed, and errors from that cleanup are swallowed so the
            // method still returns false.
            try { if (File.Exists(caminhoTemp)) File.Delete(caminhoTemp); } catch { }
            return false;
        }
    }

    public static string? LerTexto(string nomeArquivo)
    {
        var caminho = DiretorioCompartilhado.Arquivo(nomeArquivo);

        try
        {
            if (!File.Exists(caminho))
            {
                return null;
            }

            // Trimming means a file that holds only whitespace or newlines reads as null, the same
            // as a missing file.
            var texto = File.ReadAllText(caminho).Trim();
            return string.IsNullOrWhiteSpace(texto) ? null : texto;
        }
        catch
        {
            return null;
        }
    }

    public static bool SalvarTexto(string nomeArquivo, string conteudo)
    {
        try
        {
            // Unlike Salvar, text is written straight to the target with no temp file.
            File.WriteAllText(DiretorioCompartilhado.Arquivo(nomeArquivo), conteudo);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static bool Existe(string nomeArquivo)
    {
        return File.Exists(DiretorioCompartilhado.Arquivo(nomeArquivo));
    }

    public static void Excluir(string nomeArquivo)
    {
        try
        {
            var caminho = DiretorioCompartilhado.Arquivo(nomeArquivo);
            if (File.Exists(caminho))
            {
                File.Delete(caminho);
            }
        }
        catch
        {
            // best-effort
        }
    }
}
