using Microsoft.Extensions.Options;

namespace Sentinel.Core.Configuracao;

/// <summary>Confere a seção "Sentinel" na primeira leitura: endereços absolutos http(s) e intervalos positivos.</summary>
public sealed class ValidadorSentinelOptions : IValidateOptions<SentinelOptions>
{
    public ValidateOptionsResult Validate(string? name, SentinelOptions opcoes)
    {
        var falhas = new List<string>();

        if (!UrlValida(opcoes.BaseUrl))
            falhas.Add("Sentinel:BaseUrl deve ser uma URL absoluta http(s).");
        // AuthBaseUrl vazio é permitido: cai no BaseUrl.
        if (!string.IsNullOrWhiteSpace(opcoes.AuthBaseUrl) && !UrlValida(opcoes.AuthBaseUrl))
            falhas.Add("Sentinel:AuthBaseUrl deve ser vazio ou uma URL absoluta http(s).");

        var c = opcoes.Coleta;
        foreach (var (nome, valor) in new[]
        {
            (nameof(c.StatusSegundos), c.StatusSegundos), (nameof(c.InventarioSegundos), c.InventarioSegundos),
            (nameof(c.BateriaSegundos), c.BateriaSegundos), (nameof(c.LocalizacaoSegundos), c.LocalizacaoSegundos),
            (nameof(c.EventosSegundos), c.EventosSegundos), (nameof(c.AcoesRemotasSegundos), c.AcoesRemotasSegundos),
            (nameof(c.AtualizacaoSegundos), c.AtualizacaoSegundos), (nameof(c.DesativacaoSegundos), c.DesativacaoSegundos),
        })
        {
            if (valor <= 0)
                falhas.Add($"Sentinel:Coleta:{nome} deve ser maior que zero.");
        }

        return falhas.Count == 0 ? ValidateOptionsResult.Success : ValidateOptionsResult.Fail(falhas);
    }

    private static bool UrlValida(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
}
