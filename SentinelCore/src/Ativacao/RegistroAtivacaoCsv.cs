/*
 * Appends activation history rows to a semicolon-separated CSV in the shared directory and reads
 * them back newest first. Registrar and Ler hold the same static lock, so within one process a
 * write and a read never interleave; any exception becomes false or an empty list. The first write
 * creates the file with an Excel separator hint and a header row, and Ler skips both. Escapar and
 * SepararCampos are a pair: quoting added by one is undone by the other, and line breaks become
 * spaces so each record stays on one physical line.
 */
using System.Globalization;
using System.Text;

using Sentinel.Core.Armazenamento;

namespace Sentinel.Core.Ativacao;

/// <summary>
/// Histórico local das ativações, em CSV na pasta compartilhada.
/// A chave vai MASCARADA.
/// </summary>
public static class RegistroAtivacaoCsv
{
    public const string NomeArquivo = "ativacoes.csv";

    private static readonly object Trava = new();

    /// <summary>
    /// Column order must match the Join in Registrar and the indexes read in Ler; the local-time
    /// column is written but never read back.
    /// </summary>
    private static readonly string[] Cabecalho = ["data_utc", "data_local", "evento", "chave_mascarada", "hostname", "serial", "patrimonio", "resultado", "mensagem", "origem"];

    public static string Caminho => DiretorioCompartilhado.Arquivo(NomeArquivo);

    public static bool Registrar(LinhaAtivacao linha)
    {
        lock (Trava)
        {
            try
            {
                var caminho = Caminho;
                // Whether the file exists decides if the header goes first; the lock only covers
                // this process.
                var novo = !File.Exists(caminho);
                var construtor = new StringBuilder();
                if (novo)
                {
                    // 'sep=' faz o Excel abrir já separado por ';'.
                    construtor.AppendLine("sep=;");
                    construtor.AppendLine(string.Join(';', Cabecalho));
                }

                construtor.AppendLine(string.Join(
                    ';',
                    linha.QuandoUtc.ToString("o", CultureInfo.InvariantCulture),
                    linha.QuandoUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture),
                    Escapar(linha.Evento),
                    Escapar(linha.ChaveMascarada),
                    Escapar(linha.Hostname),
                    Escapar(linha.Serial),
                    Escapar(linha.Patrimonio),
                    Escapar(linha.Resultado),
                    Escapar(linha.Mensagem),
                    Escapar(linha.Origem)));

                // UTF-8 com BOM: acentos corretos também no Excel antigo.
                if (novo)
                {
                    File.WriteAllText(caminho, construtor.ToString(), new UTF8Encoding(true));
                }
                else
                {
                    File.AppendAllText(caminho, construtor.ToString(), new UTF8Encoding(true));
                }

                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>As linhas mais recentes, da mais nova para a mais antiga.</summary>
    public static IReadOnlyList<LinhaAtivacao> Ler(int maximo = 200)
    {
        lock (Trava)
        {
            try
            {
                var caminho = Caminho;
                if (!File.Exists(caminho))
                {
                    return [];
                }

                var linhas = new List<LinhaAtivacao>();
                // FileShare.ReadWrite lets the read open even while another handle holds the file
                // for writing.
                using var fluxo = new FileStream(caminho, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // The BOM written when the file is created is consumed here, so the first line
                // starts with "sep=" and is skipped.
                using var leitor = new StreamReader(fluxo, Encoding.UTF8);
                while (leitor.ReadLine() is { } linha)
                {
                    if (linha.StartsWith("sep=", StringComparison.OrdinalIgnoreCase)
                        || linha.StartsWith("data_utc", StringComparison.OrdinalIgnoreCase)
                        || string.IsNullOrWhiteSpace(linha))
                    {
                        continue;
                    }

                    var campos = SepararCampos(linha);
                    // Rows with fewer than 10 fields are dropped; extra fields are ignored.
                    if (campos.Length < 10)
                    {
                        continue;
                    }

                    linhas.Add(new LinhaAtivacao(
                        DateTime.TryParse(campos[0], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var quando) ? quando : default,
                        campos[2],
                        campos[3],
                        campos[4],
                        campos[5],
                        string.IsNullOrWhiteSpace(campos[6]) ? null : campos[6],
                        campos[7],
                        string.IsNullOrWhiteSpace(campos[8]) ? null : campos[8],
                        campos[9]));
                }

                // The whole file is read and then reversed, because the last appended line is the
                // newest; a maximo of zero or less yields an empty list.
                return linhas.AsEnumerable().Reverse().Take(maximo).ToList();
            }
            catch
            {
                return [];
            }
        }
    }

    private static string Escapar(string? valor)
    {
        if (string.IsNullOrEmpty(valor))
        {
            return string.Empty;
        }

        // Values are trimmed and quoted only when needed, for example a;b becomes "a;b" and say
        // "hi" becomes "say ""hi""". Null and empty both become an empty field, which Ler turns
        // back into null only for patrimonio and mensagem.
        var texto = valor.Replace('\r', ' ').Replace('\n', ' ').Trim();
        return texto.Contains(';', StringComparison.Ordinal) || texto.Contains('"', StringComparison.Ordinal)
            ? $"\"{texto.Replace("\"", "\"\"", StringComparison.Ordinal)}\""
            : texto;
    }

    private static string[] SepararCampos(string linha)
    {
        var campos = new List<string>();
        var construtor = new StringBuilder();
        var entreAspas = false;
        for (var i = 0; i < linha.Length; i++)
        {
            var c = linha[i];
            if (c == '"')
            {
                // Inside quotes, a doubled quote yields one literal quote; any other quote just
                // toggles quoting and is not copied.
                if (entreAspas && i + 1 < linha.Length && linha[i + 1] == '"')
                {
                    construtor.Append('"');
                    i++;
                    continue;
                }

                entreAspas = !entreAspas;
                continue;
            }

            if (c == ';' && !entreAspas)
            {
                campos.Add(construtor.ToString());
                construtor.Clear();
                continue;
            }

            construtor.Append(c);
        }

        // The last field is added after the loop, so a;b; gives three fields, the last one empty.
        campos.Add(construtor.ToString());
        return campos.ToArray();
    }
}
