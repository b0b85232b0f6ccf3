/*
 * Activates the agent against the server. AtivarAsync normalizes and checks the key locally,
 * collects identity and inventory, moves the stored state to Pendente and posts everything to the
 * activate endpoint. A 202, a 5xx or a network failure leaves the state as it was, so
 * RetomarPendenteAsync can later call AtivarAsync again with the saved key. A 4xx goes through
 * TratarRecusa and marks the state Recusado. A success goes through ConcluirAtivacao, which stores
 * the machine key before marking the state Ativado. Every outcome adds a CSV line carrying only
 * the masked key.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Sentinel.Core.Api;
using Sentinel.Core.Armazenamento;
using Sentinel.Core.Configuracao;
using Sentinel.Core.Coleta;
using Sentinel.Core.Modelos;
using Sentinel.Core.Seguranca;

namespace Sentinel.Core.Ativacao;

/// <summary>
/// Orquestra o "ativar o Sentinel nesta máquina": envia a chave ao endpoint público,
/// grava o machine_key e o patrimônio, marca o estado como Ativado e registra o CSV de
/// auditoria. Uma ativação pendente (caso de queda de rede no meio) pode ser retomada
/// com a chave salva.
/// </summary>
public sealed class ServicoAtivacao : IServicoAtivacao
{
    /// <summary>
    /// The HTTP factory and options are read on each call, so a changed BaseUrl takes effect on the
    /// next attempt.
    /// </summary>
    private readonly IHttpClientFactory _fabricaHttp;
    private readonly IOptionsMonitor<SentinelOptions> _opcoes;
    private readonly IIdentidadeColetor _identidadeColetor;
    private readonly IInventarioColetor _inventarioColetor;
    private readonly ILogger<ServicoAtivacao> _log;

    public ServicoAtivacao(
        IHttpClientFactory fabricaHttp,
        IOptionsMonitor<SentinelOptions> opcoes,
        IIdentidadeColetor identidadeColetor,
        IInventarioColetor inventarioColetor,
        ILogger<ServicoAtivacao> log)
    {
        _fabricaHttp = fabricaHttp;
        _opcoes = opcoes;
        _identidadeColetor = identidadeColetor;
        _inventarioColetor = inventarioColetor;
        _log = log;
    }

    public async Task<RespostaAtivacao> AtivarAsync(string chaveProduto, string origem, CancellationToken ct = default)
    {
        // The normalized key is the one persisted and sent, while the masked form is the only one
        // passed to logs and CSV lines.
        var normalizada = ChaveProduto.Normalizar(chaveProduto);
        var mascarada = ChaveProduto.Mascarar(normalizada);

        if (!ChaveProduto.FormatoAceito(normalizada))
        {
            _log.LogWarning("Ativação recusada localmente: formato inválido ({Chave}).", mascarada);
            // No machine data has been collected at this point, so the CSV line falls back to
            // Environment.MachineName and an empty serial.
            RegistrarCsv("ativacao", mascarada, null, "formato_invalido", "Chave de ativação inválida - confira os 25 caracteres ou a TAG (palavras + 2 números).", origem, ct);

            return new RespostaAtivacao(
                ResultadoAtivacao.FormatoInvalido,
                "Chave de ativação inválida - confira os 25 caracteres ou a TAG (palavras + 2 números).");
        }

        // Collection and the state update below run outside the try, so an exception here reaches
        // the caller and no CSV line is written.
        var maquina = await _identidadeColetor.ColetarAsync(ct);
        var inventario = await _inventarioColetor.ColetarAsync(ct);

        // Tentativas grows on every call, retries included. Ativado stays Ativado and Pendente
        // stays Pendente, so only NaoAtivado and Recusado are promoted.
        AtivacaoStore.Atualizar(ativacao =>
        {
            ativacao.ChaveProdutoNormalizada = normalizada;
            ativacao.UltimaTentativaUtc = DateTime.UtcNow;
            ativacao.Tentativas++;

            // não promove a "Pendente" quem já está Ativado (re-ativação manual idempotente).
            if (ativacao.Estado is EstadoAtivacao.NaoAtivado or EstadoAtivacao.Recusado)
            {
                ativacao.Estado = EstadoAtivacao.Pendente;
            }
        });

        // product_key is sent formatted only when FormatoValido holds; a key that passed
        // FormatoAceito but not FormatoValido is sent in normalized form. offline_install is
        // reread from the store right after the update above.
        var body = new Dictionary<string, object?>
        {
            ["product_key"] = ChaveProduto.FormatoValido(normalizada) ? ChaveProduto.Formatar(normalizada) : normalizada,
            ["hostname"] = maquina.Hostname,
            ["serial"] = maquina.Serial,
            ["os"] = maquina.SistemaOperacional,
            ["ip"] = maquina.Ip,
            ["mac"] = maquina.Mac,
            ["domain"] = maquina.Dominio,
            ["manufacturer"] = inventario.Fabricante,
            ["model"] = inventario.Modelo,
            ["cpu"] = inventario.Cpu,
            ["ram_gb"] = inventario.RamGb,
            ["bios_version"] = inventario.VersaoBios,
            ["agent_version"] = VersaoAtual(),
            ["activated_by"] = Environment.UserName,
            ["offline_install"] = AtivacaoStore.Ler().InstalacaoOffline
        };

        try
        {
            var client = _fabricaHttp.CreateClient("sentinel");
            var url = _opcoes.CurrentValue.BaseUrl.TrimEnd('/') + "/api/agent/activate";

            using var resposta = await client.PostAsJsonAsync(url, body, ct);
            // The body is read before the status is checked because every branch below needs it
            // for its message.
            var corpoResposta = await resposta.Content.ReadAsStringAsync(ct);

            if (resposta.StatusCode == HttpStatusCode.Accepted)
            {
                // não é erro: a máquina foi registrada mas espera aprovação do operador no site
                var aguardando = ResultadoApi.ExtrairMensagem(corpoResposta, resposta.StatusCode);

                _log.LogInformation("Ativação aguardando liberação no site: {Mensagem}", aguardando);
                RegistrarCsv("ativacao", mascarada, maquina, "aguardando_aprovacao", aguardando, origem, ct);
                AtivacaoStore.Atualizar(a => a.UltimaMensagem = aguardando);

                // The state set earlier stays Pendente here, so a later RetomarPendenteAsync
                // resends the request until the operator approves.
                return new RespostaAtivacao(ResultadoAtivacao.SemConexao, aguardando);
            }

            if (!resposta.IsSuccessStatusCode)
            {
                return TratarRecusa(resposta.StatusCode, corpoResposta, maquina, mascarada, origem, ct);
            }

            return ConcluirAtivacao(corpoResposta, maquina, mascarada, origem, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation requested by the caller is rethrown; a TaskCanceledException from
            // an HttpClient timeout, with ct not cancelled, falls to the next catch and is treated
            // as a network failure.
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or SocketException)
        {
            // rede/timeout: deixa a ativação pendente para o serviço tentar de novo depois
            _log.LogWarning(ex, "Ativação pendente - falha de comunicação com {Url}.", _opcoes.CurrentValue.BaseUrl);
            RegistrarCsv("ativacao", mascarada, maquina, "pendente", "Servidor Sentinel inacessível. A ativação será concluída automaticamente quando houver rede.", origem, ct);
            // Only the message changes; the Pendente state is what lets the service retry.
            AtivacaoStore.Atualizar(a =>
            {
                a.UltimaMensagem = "Servidor Sentinel inacessível. A ativação será concluída automaticamente quando houver rede.";
            });

            return new RespostaAtivacao(
                ResultadoAtivacao.SemConexao,
                "Servidor Sentinel inacessível. A ativação será concluída automaticamente quando houver rede.");
        }
        catch (Exception ex)
        {
            // Any other exception is reported as Erro without touching the stored state, which
            // keeps whatever the update above set, usually Pendente.
            _log.LogError(ex, "Falha inesperada durante a ativação.");
            RegistrarCsv("ativacao", mascarada, maquina, "erro", ex.Message, origem, ct);

            return new RespostaAtivacao(ResultadoAtivacao.Erro, ex.Message);
        }
    }

    private RespostaAtivacao TratarRecusa(
        HttpStatusCode status,
        string corpoResposta,
        MaquinaInfo maquina,
        string mascarada,
        string origem,
        CancellationToken ct)
    {
        var mensagem = ResultadoApi.ExtrairMensagem(corpoResposta, status);

        // A 5xx is handled like a network failure. For example, a 503 returns SemConexao, writes
        // "HTTP 503: message" to the CSV and leaves the state unchanged.
        if ((int)status >= 500)
        {
            // indisponibilidade do servidor: erro de rede equivalente -> ativação pendente
            _log.LogWarning("Servidor devolveu {Status} na ativação - tentaremos de novo. {Mensagem}", (int)status, mensagem);
            RegistrarCsv("ativacao", mascarada, maquina, "pendente", $"HTTP {(int)status}: {mensagem}", origem, ct);
            AtivacaoStore.Atualizar(a => a.UltimaMensagem = mensagem);

            return new RespostaAtivacao(ResultadoAtivacao.SemConexao, mensagem);
        }

        _log.LogError("Chave de ativação recusada pelo servidor: {Mensagem}", mensagem);
        RegistrarCsv("ativacao", mascarada, maquina, "recusado", mensagem, origem, ct);

        // Any 4xx sets Recusado whatever the earlier state was. RetomarPendenteAsync ignores
        // Recusado, but a new manual AtivarAsync moves it back to Pendente.
        AtivacaoStore.Atualizar(ativacao =>
        {
            ativacao.Estado = EstadoAtivacao.Recusado;
            ativacao.UltimaMensagem = mensagem;
        });

        return new RespostaAtivacao(ResultadoAtivacao.Recusado, mensagem);
    }

    private RespostaAtivacao ConcluirAtivacao(
        string corpoResposta,
        MaquinaInfo maquina,
        string mascarada,
        string origem,
        CancellationToken ct)
    {
        string? patrimonio;
        string? chaveMaquina;

        try
        {
            using var documento = JsonDocument.Parse(corpoResposta);
            var raiz = documento.RootElement;
            // Accepts both {"data":{"machine_key":"k","patrimony":"P1"}} and a flat
            // {"machine_key":"k"}; if the body has no "data" property, the root is read.
            var dados = raiz.TryGetProperty("data", out var dadosEl) ? dadosEl : raiz;

            // chave da máquina e patrimônio vêm dentro de "data" quando existir; senão, na raiz
            chaveMaquina = JsonPadrao.LerTexto(dados, "machine_key");
            patrimonio = JsonPadrao.LerTexto(dados, "patrimony");
        }
        catch (Exception ex)
        {
            // JSON that cannot be parsed returns Erro and leaves the stored state unchanged.
            _log.LogError(ex, "Resposta de ativação em formato inesperado.");
            RegistrarCsv("ativacao", mascarada, maquina, "erro", "Resposta do servidor em formato inesperado.", origem, ct);

            return new RespostaAtivacao(ResultadoAtivacao.Erro, "Resposta do servidor em formato inesperado.");
        }

        if (string.IsNullOrWhiteSpace(chaveMaquina))
        {
            // servidor aceitou a chave de planta mas não devolveu a chave da máquina: sem isso o
            // agente não consegue reenviar métricas/heartbeat depois - trata como erro, não como ativado.
            const string motivo = "O servidor aceitou a chave mas não devolveu a chave da máquina (campo 'machine_key').";

            _log.LogError("{Mensagem}", motivo);
            RegistrarCsv("ativacao", mascarada, maquina, "erro", motivo, origem, ct);

            return new RespostaAtivacao(ResultadoAtivacao.Erro, motivo);
        }

        // ORDEM IMPORTA: grava o machine_key antes de qualquer marco de estado para que um
        // crash no meio não deixe a máquina marcada como Ativada sem ter como autenticar.
        ChaveMaquinaStore.Salvar(chaveMaquina!);
        // This runs after the machine key is stored and before the state is marked Ativado, so it
        // sits inside the same ordering guarantee.
        ChaveBackupPainel.GerarEGuardar();

        // Clearing UltimaMensagem removes any pending or refusal text left by earlier attempts.
        AtivacaoStore.Atualizar(ativacao =>
        {
            ativacao.Estado = EstadoAtivacao.Ativado;
            ativacao.AtivadoEmUtc = DateTime.UtcNow;
            ativacao.Patrimonio = patrimonio;
            ativacao.HostnameAtivado = maquina.Hostname;
            ativacao.SerialAtivado = maquina.Serial;
            ativacao.UltimaMensagem = null;
        });

        if (!string.IsNullOrWhiteSpace(patrimonio))
        {
            // A blank patrimony leaves any existing patrimonio.txt as it was rather than erasing
            // it.
            PatrimonioStore.Salvar(patrimonio);
        }

        // For example, patrimony "P1" gives "Máquina ativada com sucesso - patrimônio P1."
        var mensagem = string.IsNullOrWhiteSpace(patrimonio)
            ? "Máquina ativada com sucesso."
            : $"Máquina ativada com sucesso - patrimônio {patrimonio}.";

        _log.LogInformation("{Mensagem} Hostname {Hostname}, serial {Serial}.", mensagem, maquina.Hostname, maquina.Serial);
        RegistrarCsv("ativacao", mascarada, maquina, "ativado", mensagem, origem, ct);

        return new RespostaAtivacao(ResultadoAtivacao.Ativado, mensagem, patrimonio);
    }

    /// <summary>
    /// Se há ativação "Pendente" (rede caiu no meio), retoma a tentativa com a chave salva.
    /// Retorna null se não há nada pendente.
    /// </summary>
    public async Task<RespostaAtivacao?> RetomarPendenteAsync(CancellationToken ct = default)
    {
        var ativacao = AtivacaoStore.Ler();

        // A Pendente state with no saved key returns null as well, since there is nothing to
        // resend.
        if (ativacao.Estado != EstadoAtivacao.Pendente || string.IsNullOrWhiteSpace(ativacao.ChaveProdutoNormalizada))
        {
            return null;
        }

        // The logged number matches the value that AtivarAsync will store after its own increment.
        _log.LogInformation("Retomando ativação pendente (tentativa {Tentativa}).", ativacao.Tentativas + 1);

        // The saved key goes back through normalization and validation in AtivarAsync, and its CSV
        // lines are tagged with origin "servico".
        return await AtivarAsync(ativacao.ChaveProdutoNormalizada, "servico", ct);
    }

    private void RegistrarCsv(string evento, string mascarada, MaquinaInfo? maquina, string resultado, string mensagem, string origem, CancellationToken ct)
    {
        var linha = new LinhaAtivacao(
            DateTime.UtcNow,
            evento,
            mascarada,
            maquina?.Hostname ?? Environment.MachineName,
            maquina?.Serial ?? "",
            maquina?.Patrimonio,
            resultado,
            mensagem,
            origem);

        // A failed CSV write is only logged and never changes the result returned to the caller.
        if (!RegistroAtivacaoCsv.Registrar(linha))
        {
            _log.LogWarning("Não foi possível gravar o histórico de ativação em {Caminho}.", RegistroAtivacaoCsv.Caminho);
        }
    }

    private static string VersaoAtual()
    {
        try
        {
            // a versão do agente é a do executável do processo (nunca da Core)
            var caminho = Environment.ProcessPath;

            return !string.IsNullOrWhiteSpace(caminho)
                ? System.Diagnostics.FileVersionInfo.GetVersionInfo(caminho).FileVersion ?? "0.0.0.0"
                : "0.0.0.0";
        }
        catch
        {
            return "0.0.0.0";
        }
    }
}
