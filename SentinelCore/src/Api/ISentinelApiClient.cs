using System.Net.Http;
using Sentinel.Core.Modelos;

namespace Sentinel.Core.Api;

/// <summary>
/// Cliente da API do painel/site Sentinel. Todas as chamadas de envio são assinadas com HMAC.
/// O chamador nunca recebe exceção por falta de rede/certificado: esses casos viram
/// <see cref="ResultadoApi"/> com código <c>SEM_CONEXAO</c>, para a fila offline agir com segurança.
/// </summary>
public interface ISentinelApiClient
{
    /// <summary>Checa se o servidor responde (<c>GET /api/health-check</c>).</summary>
    Task<bool> ServidorOnlineAsync(CancellationToken ct = default);

    /// <summary>
    /// Envia a telemetria como envelope unificado versionado (<c>POST /api/telemetry</c>,
    /// contrato em <c>docs/telemetria-unificada.md</c>). Sem retry próprio: quem decide tentar de
    /// novo, guardar na fila offline ou tratar como erro definitivo é o chamador/fila.
    /// </summary>
    Task<ResultadoApi> EnviarTelemetriaAsync(TelemetriaPayload payload, CancellationToken ct = default);

    /// <summary>
    /// Auto-cadastro de patrimônio desta máquina. Legado, fora do envelope unificado.
    /// </summary>
    Task<(bool Sucesso, string? Patrimonio, string? Mensagem)> AutoRegistrarPatrimonioAsync(
        MaquinaInfo maquina,
        InventarioInfo? inventario,
        bool? temBateria,
        CancellationToken ct = default);

    /// <summary>
    /// Consulta a versão mais nova do agente publicada pelo servidor (<c>GET /api/machines/version</c>).
    /// Retorna <c>Sucesso=false</c> por qualquer falha de rede/HTTP.
    /// </summary>
    Task<(bool Sucesso, string? Versao, string? Sha256, string? Notas, string? Assinatura)> BuscarVersaoDisponivelAsync(CancellationToken ct = default);

    /// <summary>
    /// Baixa o pacote do agente de <c>GET /api/machines/version/download</c> (ou da URL absoluta
    /// vinda de <see cref="BuscarVersaoDisponivelAsync"/>) direto para <paramref name="caminhoDestino"/>.
    /// Retorna <c>false</c> por CDN indisponível, erro HTTP ou cancelamento.
    /// </summary>
    Task<bool> BaixarAtualizacaoAsync(string caminhoDestino, CancellationToken ct = default, Action<int>? progresso = null);

    /// <summary>
    /// Baixa um arquivo de suporte do agente por uma rota qualquer (por exemplo o
    /// <c>/assets/assets.json</c>) para <paramref name="caminhoDestino"/>.
    /// </summary>
    Task<bool> BaixarArquivoAsync(string rota, string caminhoDestino, CancellationToken ct = default, Action<int>? progresso = null);

    // -------- Missões remotas (v0.2.39) --------

    /// <summary>Busca ações remotas pendentes de aplicar agora para esta máquina.</summary>
    Task<IReadOnlyList<AcaoRemota>> BuscarAcoesPendentesAsync(CancellationToken ct = default);

    /// <summary>Confirma execução de uma ação.</summary>
    Task<bool> ConfirmarAcaoAsync(long id, bool sucesso, string? mensagemErro, CancellationToken ct = default);


    // -------- Identidade/Auth admin (v2.0.1) --------

    /// <summary>
    /// Verifica se o servidor reconhece o nome desta máquina (<c>X-Sentinel-Machine-Name</c> ↔
    /// <c>machine_name</c> em <c>patrimony_inventory</c>) — sinal de que o admin já cadastrou a
    /// máquina como patrimônio.
    /// </summary>
    Task<bool> ServidorReconheceMaquinaAsync(CancellationToken ct = default);

    // -------- Painel admin (v2.0.3) --------

    /// <summary>
    /// Login do painel admin via <c>POST /api/auth/admin/login</c>, assinado com HMAC.
    /// </summary>
    Task<ResultadoApi> AutenticarAdminAsync(string usuario, string senha, CancellationToken ct = default);

    /// <summary>Verifica se o patrimônio desta máquina já existe (<c>GET /api/patrimony/check</c>).</summary>
    Task<ResultadoPatrimonio> VerificarPatrimonioAsync(CancellationToken ct = default);

    // -------- Módulo de termos (v2.0.7) --------

    /// <summary>Consulta como o servidor reconhece a máquina atual (patrimônio detectado, QR).</summary>
    Task<QrMaquina?> BuscarQrMaquinaAsync(string mac = "", CancellationToken ct = default);

    /// <summary>Como <see cref="EnviarAsync"/>, mas assina a requisição HMAC com o segredo do <c>AuthBaseUrl</c> configurado (v2.0.37).</summary>
    Task<ResultadoApi> EnviarAoSiteAssinadoAsync(HttpMethod metodo, string caminho, object? corpo = null, string? mensagemSucesso = null, CancellationToken ct = default);

    /// <summary>Lista equipamentos (ativos de patrimônio) para os autocompletes.</summary>
    Task<(bool Sucesso, string? Mensagem, IReadOnlyList<ItemEquipamento> Itens)> BuscarEquipamentosAsync(string termo, CancellationToken ct = default);

    /// <summary>Lista periféricos disponíveis (<c>GET /api/patrimony/peripherals/available</c>).</summary>
    Task<(bool Sucesso, string? Mensagem, IReadOnlyList<ItemPeriferico> Itens)> BuscarPerifericosDisponiveisAsync(string? termo = null, CancellationToken ct = default);

    /// <summary>Lista locais de alocação (<c>GET /api/locations/allocation</c>).</summary>
    Task<(bool Sucesso, string? Mensagem, IReadOnlyList<LocalAlocacao> Locais)> ListarLocaisAlocacaoAsync(CancellationToken ct = default);

    /// <summary>
    /// Registra um termo de responsabilidade de uma só vez (<c>POST /api/patrimony/term</c>,
    /// assinado). O admin coleta a assinatura presencialmente, digitalizada, e envia o termo já
    /// assinado.
    /// </summary>
    Task<ResultadoApi> RegistrarTermoAsync(Dictionary<string, object?> payload, CancellationToken ct = default);

    /// <summary>
    /// Registra a DEVOLUÇÃO do equipamento de um termo (<c>POST /api/patrimony/return</c>).
    /// Nenhuma assinatura é coletada — o termo só passa de ativo para devolvido.
    /// </summary>
    Task<ResultadoApi> RegistrarDevolucaoAsync(Dictionary<string, object?> payload, CancellationToken ct = default);

    /// <summary>
    /// Inclui um usuário em equipamento de patrimônio já cadastrado (<c>PUT
    /// /api/patrimony/inventory/equipamento/{itemId}/incluir-usuario</c>). O chamador monta o
    /// termo de responsabilidade em <paramref name="payload"/>.
    /// </summary>
    Task<ResultadoApi> IncluirUsuarioAsync(int equipamentoId, Dictionary<string, object?> payload, CancellationToken ct = default);

    /// <summary>
    /// Envia uma requisição genérica (para caminhos que ainda não têm wrapper dedicado), pelo
    /// pipeline assinado/offline do cliente.
    /// </summary>
    Task<ResultadoApi> EnviarAsync(HttpMethod metodo, string caminho, object? corpo = null, string? mensagemSucesso = null, CancellationToken ct = default);
}
