using System.Text.Json;
using System.Text.Json.Serialization;

namespace Sentinel.Core.Api;

// Opções de JSON no formato que o AD espera e devolve
// (SnakeCaseLower + IgnoreNull).
public static class JsonPadrao
{
    public static readonly JsonSerializerOptions Opcoes = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        WriteIndented = false,
    };

    // Leitura tolerante do INT dos FK's: o AD não padroniza (ora
    // Number, ora String) — faz os dois.
    public static int? LerInt(JsonElement objeto, string propriedade)
    {
        if (!objeto.TryGetProperty(propriedade, out var bruto))
            return null;
        switch (bruto.ValueKind)
        {
            // A number outside Int32 range or with a fraction fails TryGetInt32 and yields null
            // rather than throwing.
            case JsonValueKind.Number when bruto.TryGetInt32(out var n):
                return n;
            // Parses with the current culture, so "42" becomes 42 while "abc" or an empty string
            // yields null.
            case JsonValueKind.String
                when int.TryParse(bruto.GetString(), out var s):
                return s;
            default:
                return null;
        }
    }

    /// <summary>
    /// Non-string values, including numbers and JSON null, yield null instead of being converted.
    /// </summary>
    public static string? LerTexto(JsonElement objeto, string propriedade)
        => objeto.TryGetProperty(propriedade, out var bruto)
           && bruto.ValueKind == JsonValueKind.String
            ? bruto.GetString()
            : null;
}
