using System.Text;
using System.Text.RegularExpressions;

namespace Sentinel.Core.Ativacao;

/// <summary>
/// Chave do produto. Alfabeto sem caracteres ambíguos, grupos de 5,
/// 25 caracteres sem os hífens. O dígito verificador evita a esmagadora
/// maioria dos erros de digitação.
///
/// Esta classe NÃO autentica nada — ela barateia o erro mais comum antes de ir
/// à rede.
/// </summary>
public static class ChaveProduto
{
    /// <summary>29 símbolos: sem 0/O, 1/I/L, S nem U.</summary>
    private const string Alfabeto = "23456789ABCDEFGHJKMNPQRTVWXYZ";

    /// <summary>Tamanho da chave sem os hífens.</summary>
    public const int TamanhoTotal = 25;

    /// <summary>
    /// Groups of 5 give 25 = 5 groups; Formatar and Mascarar both derive their slicing from this
    /// value.
    /// </summary>
    private const int TamanhoGrupo = 5;

    /// <summary>
    /// 24 caracteres de carga + 1 dígito verificador.
    /// </summary>
    public static bool FormatoValido(string? chave)
    {
        var bruta = Normalizar(chave);
        if (bruta.Length != TamanhoTotal)
        {
            return false;
        }

        // Normalization upper-cases, so only characters outside the 29 symbols (0, O, 1, I, L, S,
        // U) fail here.
        if (bruta.Any(c => !Alfabeto.Contains(c)))
        {
            return false;
        }

        // The last character must equal the check character computed over the first 24; any edit
        // to a single position changes the weighted sum.
        return bruta[^1] == CalcularDigitoVerificador(bruta[..^1]);
    }

    /// <summary>
    /// Tag RFID: 12 a 30 letras seguidas de 2 dígitos. NÃO é chave de ativação;
    /// uma chave válida nunca conta como tag.
    /// </summary>
    public static bool TagValida(string? chave)
    {
        var bruta = Normalizar(chave);
        // A string passing the key check is never a tag, even if it also matched the pattern.
        return !FormatoValido(bruta) && Regex.IsMatch(bruta, "^[A-Z]{12,30}[0-9]{2}$");
    }

    /// <summary>Qualquer um dos dois formatos conhecidos (chave do programa ou tag RFID).</summary>
    public static bool FormatoAceito(string? chave)
    {
        return FormatoValido(chave) || TagValida(chave);
    }

    /// <summary>Caixa alta, só letras e dígitos. Aceita colar com hífens.</summary>
    public static string Normalizar(string? chave)
    {
        // Hyphens, spaces and punctuation are dropped; null or blank yields an empty string, never
        // null.
        return string.IsNullOrWhiteSpace(chave)
            ? string.Empty
            : new string(
                chave.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
    }

    /// <summary>Exibe/digita em grupos de 5. Idempotente.</summary>
    public static string Formatar(string? chave)
    {
        var normalizada = Normalizar(chave);
        if (normalizada.Length == 0)
        {
            return string.Empty;
        }

        // Ceiling division: 25 characters give 5 groups, 7 give 2 ("ABCDE-FG"); the last group may
        // be short.
        var grupos = Enumerable.Range(0, (normalizada.Length + TamanhoGrupo - 1) / TamanhoGrupo)
            .Select(i => normalizada.Substring(
                i * TamanhoGrupo,
                Math.Min(TamanhoGrupo, normalizada.Length - (i * TamanhoGrupo))));
        return string.Join('-', grupos);
    }

    /// <summary>Mostra só o início e o fim. Usa-se no log e na tela de “não achei”.</summary>
    public static string Mascarar(string? chave)
    {
        var normalizada = Normalizar(chave);
        // Needs at least 9 characters: first 5, an ellipsis, last 4. A 25-character key shows 9 of
        // them.
        return normalizada.Length < (TamanhoGrupo * 2) - 1
            ? "(inválida)"
            : $"{normalizada[..TamanhoGrupo]}…{normalizada[^(TamanhoGrupo - 1)..]}";
    }

    /// <summary>
    /// Gera uma chave NA MEMÓRIA a partir de bytes aleatórios informados.
    /// A aleatoriedade vem da chamada; aqui só se mapeia para o alfabeto por
    /// módulo, sem rejeição, aceitando o pequeno viés que isso causa.
    /// </summary>
    public static string Gerar(ReadOnlySpan<byte> aleatorio)
    {
        // Only the first 24 bytes are used; extra bytes are ignored.
        if (aleatorio.Length < 24)
        {
            throw new ArgumentException(
                $"São necessários ao menos {24} bytes aleatórios.", nameof(aleatorio));
        }

        var carga = new StringBuilder(24);
        for (var i = 0; i < 24; i++)
        {
            // 256 % 29 = 24, so symbols at index 0–23 occur slightly more often than the last
            // five.
            carga.Append(Alfabeto[aleatorio[i] % Alfabeto.Length]);
        }

        var cargaTexto = carga.ToString();
        var dv = CalcularDigitoVerificador(cargaTexto);
        return Formatar(cargaTexto + dv);
    }

    /// <summary>
    /// Weighted sum: position i (from 0) counts index × (i + 1), so swapping two different adjacent
    /// characters usually changes the result. Example: "32" gives 1×1 + 0×2 = 1 → '3'.
    /// </summary>
    private static char CalcularDigitoVerificador(string carga)
    {
        var soma = 0;
        for (var i = 0; i < carga.Length; i++)
        {
            soma += Alfabeto.IndexOf(carga[i]) * (i + 1);
        }

        return Alfabeto[soma % Alfabeto.Length];
    }
}
