/*
 * Holds a remote action's id, type and raw JSON payload, with readers that tolerate missing or
 * mistyped fields, and a result record built through factory methods.
 */
using System.Text.Json;

namespace Sentinel.Core.Modelos;

/// <summary>Uma ação remota recebida pelo check-in.</summary>
public sealed record AcaoRemota(long Id, string Tipo, JsonElement Payload)
{
    /// <summary>
    /// True only for the JSON literal true; a string "true", an absent property or a non-object
    /// payload all give false.
    /// </summary>
    public bool LerBool(string propriedade)
        => Payload.ValueKind == JsonValueKind.Object && Payload.TryGetProperty(propriedade, out var el)
           && el.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Null unless the property exists and holds a JSON string.
    /// </summary>
    public string? LerTexto(string propriedade)
        => Payload.ValueKind == JsonValueKind.Object && Payload.TryGetProperty(propriedade, out var el)
           && el.ValueKind == JsonValueKind.String ? el.GetString() : null;
}

/// <summary>Resultado reportado de volta à plataforma depois de executar a ação.</summary>
public sealed record ResultadoAcaoRemota(bool Sucesso, string? MensagemErro)
{
    public static ResultadoAcaoRemota Ok() => new(true, null);
    public static ResultadoAcaoRemota OkCom(string mensagem) => new(true, mensagem);
    public static ResultadoAcaoRemota Erro(string mensagem) => new(false, mensagem);
}
