using Sentinel.Core.Api;

namespace Sentinel.Core.Atualizacao;

/// <summary>
/// Andamento da auto-atualização, compartilhado entre o módulo de atualização e a ação remota
/// <c>force_update</c>. Cada fase vai ao site por <c>POST /api/agent/update-progress</c> (assinado):
/// <c>{component, phase, version, percent, message}</c>.
/// </summary>
public static class ProgressoAtualizacao
{
    private static volatile bool _forcarAgora;
    private static volatile string? _ultimaFase;
    private static volatile ISentinelApiClient? _api;

    /// <summary>Pedido "Atualizar agora" do site, válido até a versão trocar.</summary>
    public static bool ForcarAgora
    {
        get => _forcarAgora;
        set => _forcarAgora = value;
    }

    /// <summary>"verificando", "baixando", "baixado", "aplicando", "atual" ou "erro".</summary>
    public static string? UltimaFase => _ultimaFase;

    /// <summary>Cliente usado para reportar; sem ele (processo da UI) a fase só fica em memória.</summary>
    public static void Configurar(ISentinelApiClient api) => _api = api;

    /// <summary>Guarda a fase e a envia sem esperar a resposta; nunca lança.</summary>
    public static void Reportar(string fase, string? versao, int percentual, string mensagem)
    {
        _ultimaFase = fase;
        _ = _api?.EnviarAsync(HttpMethod.Post, "/api/agent/update-progress", new Dictionary<string, object?>
        {
            ["component"] = "sentinel",
            ["phase"] = fase,
            ["version"] = versao,
            ["percent"] = percentual,
            ["message"] = mensagem,
        });
    }
}
