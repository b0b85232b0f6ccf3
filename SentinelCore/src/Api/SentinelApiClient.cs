using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;
using Sentinel.Core.Autenticacao;
using Sentinel.Core.Configuracao;
using Sentinel.Core.Modelos;
using Sentinel.Core.Seguranca;
using Sentinel.Core.Api.Transporte;

namespace Sentinel.Core.Api;

/// <summary>
/// Cliente HTTP do servidor central (App_gestao). Envia telemetria,
/// ações remotas e consulta/atualiza o patrimônio.
/// </summary>
public sealed partial class SentinelApiClient : ISentinelApiClient
{
    public const string NomeHttpClient = "sentinel";

    private readonly IHttpClientFactory _fabricaHttp;
    private readonly IOptionsMonitor<SentinelOptions> _opcoes;
    private readonly IIdentidadeMaquina _identidade;
    private readonly ITelemetriaTransporte _transporte;
    private readonly SessaoAdmin _sessao;
    private readonly ILogger<SentinelApiClient> _log;

    /// <summary>Política de resiliência do envio: tentativas + disjuntor.</summary>
    private readonly Polly.ResiliencePipeline<HttpResponseMessage> _resiliencia;

    public SentinelApiClient(
        IHttpClientFactory fabricaHttp,
        IOptionsMonitor<SentinelOptions> opcoes,
        IIdentidadeMaquina identidade,
        ITelemetriaTransporte transporte,
        SessaoAdmin sessao,
        ILogger<SentinelApiClient> log)
    {
        _fabricaHttp = fabricaHttp;
        _opcoes = opcoes;
        _identidade = identidade;
        _transporte = transporte;
        _sessao = sessao;
        _log = log;
        _resiliencia = PoliticaHttp.Criar(log);
    }

    private string BaseUrl => _opcoes.CurrentValue.BaseUrl.TrimEnd('/');
    /// <summary>
    /// AuthBaseUrl is used when it is set. An empty or blank value falls back to BaseUrl. In both
    /// cases the trailing slash is removed, because every caminho starts with "/".
    /// </summary>
    private string BaseSite => (string.IsNullOrWhiteSpace(_opcoes.CurrentValue.AuthBaseUrl)
        ? _opcoes.CurrentValue.BaseUrl : _opcoes.CurrentValue.AuthBaseUrl).TrimEnd('/');

    /// <inheritdoc />
    public Task<ResultadoApi> EnviarAsync(HttpMethod metodo, string caminho, object? corpo = null,
        string? mensagemSucesso = null, CancellationToken ct = default) =>
        EnviarAssinadoAsync(BaseUrl, metodo, caminho, corpo, mensagemSucesso, ct);

    /// <summary>
    /// Envia ao SITE (URL raiz da intranet), e não à API de <c>BaseUrl</c>.
    /// Mesma autenticação por assinatura, sem token.
    /// </summary>
    public Task<ResultadoApi> EnviarAoSiteAssinadoAsync(HttpMethod metodo, string caminho, object? corpo = null,
        string? mensagemSucesso = null, CancellationToken ct = default) =>
        EnviarAssinadoAsync(BaseSite, metodo, caminho, corpo, mensagemSucesso, ct);

    /// <summary>
    /// Núcleo do envio assinado por HMAC 2.0. Não depende de login nem de
    /// cabeçalho Authorization: autentica pela chave da máquina.
    /// </summary>
    private async Task<ResultadoApi> EnviarAssinadoAsync(string baseUrl, HttpMethod metodo, string caminho,
        object? corpo, string? mensagemSucesso, CancellationToken ct)
    {
        // The key is read on every call, so a key written or replaced later takes effect without
        // restarting. With no key, nothing is sent.
        var chave = ChaveMaquinaStore.Ler();
        if (chave is null)
        {
            return ResultadoApi.Erro("Sem chave de acesso configurada nesta máquina.");
        }

        var http = _fabricaHttp.CreateClient(NomeHttpClient);
        try
        {
            // O pipeline reconstrói a requisição a cada tentativa. Esse ponto é o
            // que exige o HttpRequestMessage recriado: um objeto com conteúdo não
            // pode ser reenviado, e o header de assinatura carrega o timestamp
            // da tentativa. Sem recriar, a segunda tentativa falharia para sempre.
            var resposta = await _resiliencia.ExecuteAsync(async token =>
            {
                // A new message is built and disposed on every attempt. The content is also
                // attached fresh each time, because a sent HttpRequestMessage cannot be sent
                // again.
                using var requisicao = CriarRequisicaoAssinada(baseUrl, metodo, caminho, chave);
                if (corpo is not null)
                {
                    // The body is serialized with the shared JsonPadrao options, so property
                    // naming matches the rest of the client.
                    requisicao.Content = JsonContent.Create(corpo, options: JsonPadrao.Opcoes);
                }
                return await http.SendAsync(requisicao, HttpCompletionOption.ResponseContentRead, token);
            }, ct);

            using (resposta)
            {
                // The body is read for both success and failure. On failure it supplies the
                // server's message, and on success it supplies the "data" field.
                var corpoRetorno = await resposta.Content.ReadAsStringAsync(ct);
                if (!resposta.IsSuccessStatusCode)
                {
                    var mensagemServidor = ResultadoApi.ExtrairMensagem(corpoRetorno, resposta.StatusCode);
                    _log.LogWarning("{Metodo} {Caminho} devolveu {Status}: {Mensagem}",
                        metodo, caminho, (int)resposta.StatusCode, mensagemServidor);
                    return ResultadoApi.Erro(mensagemServidor, resposta.StatusCode);
                }

                // A success whose body is empty, or is not JSON, still counts as success, with
                // Dados set to null.
                return ResultadoApi.Ok(mensagemSucesso ?? "Enviado com sucesso.",
                    ExtrairDados(corpoRetorno));
            }
        }
        // O cancelamento pelo chamador sobe; os demais cancelamentos (timeouts)
        // são tratados como falta de conexão.
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Net.Sockets.SocketException)
        {
            _log.LogDebug(ex, "Sem conexão em {Metodo} {Caminho}.", metodo, caminho);
            return ResultadoApi.SemConexao("Sem conexão com o servidor.");
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Erro inesperado em {Metodo} {Caminho}.", metodo, caminho);
            return ResultadoApi.Erro(ex.Message);
        }
    }

    /// <summary>
    /// Monta a requisição com os cabeçalhos de assinatura. Construída a cada
    /// envio para carregar o timestamp (e a assinatura) atuais.
    /// </summary>
    private HttpRequestMessage CriarRequisicaoAssinada(string baseUrl, HttpMethod metodo, string caminho, string chave)
    {
        // The signature is computed here, per request, so each attempt carries the timestamp and
        // hash of its own moment.
        var assinatura = MachineSigner.Assinar(_identidade.Hostname, _identidade.Serial, chave);

        var requisicao = new HttpRequestMessage(metodo, baseUrl + caminho);
        requisicao.Headers.Add("X-Machine-Hostname", assinatura.Hostname);
        requisicao.Headers.Add("X-Machine-Serial", assinatura.Serial);
        requisicao.Headers.Add("X-Machine-Timestamp", assinatura.Timestamp.ToString());
        requisicao.Headers.Add("X-Machine-Hash", assinatura.Hash);
        return requisicao;
    }

    /// <summary>Extrai o campo "data" de um corpo JSON, se existir.</summary>
    private static JsonElement? ExtrairDados(string? corpo)
    {
        if (string.IsNullOrWhiteSpace(corpo))
        {
            return null;
        }
        try
        {
            using var documento = JsonDocument.Parse(corpo);
            // Clone is required because the JsonDocument is disposed on return, and an uncloned
            // element would point into released memory.
            return documento.RootElement.TryGetProperty("data", out var dados)
                ? dados.Clone()
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <inheritdoc />
    public async Task<bool> ServidorOnlineAsync(CancellationToken ct = default)
    {
        try
        {
            var http = _fabricaHttp.CreateClient(NomeHttpClient);
            // The health check is sent without signature headers. Any exception, including
            // cancellation, returns false.
            using var resposta = await http.GetAsync(BaseUrl + "/health", ct);
            return resposta.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <inheritdoc />
    public Task<ResultadoApi> EnviarTelemetriaAsync(TelemetriaPayload payload, CancellationToken ct = default) =>
        _transporte.EnviarAsync(payload, ct);

    /// <summary>
    /// Cadastra a máquina como patrimônio novo no site do TI (/api/equipment/auto-register)
    /// e devolve o PT atribuído. Só a resposta de sucesso traz o PT; nas demais
    /// devolve sem PT, com a mensagem do site para o log.
    /// </summary>
    public async Task<(bool Sucesso, string? Patrimonio, string? Mensagem)> AutoRegistrarPatrimonioAsync(
        MaquinaInfo maquina, InventarioInfo? inventario, bool? temBateria, CancellationToken ct = default)
    {
        var corpo = new Dictionary<string, object?>
        {
            ["hostname"] = maquina.Hostname,
            ["serial"] = maquina.Serial,
            ["manufacturer"] = inventario?.Fabricante,
            ["model"] = inventario?.Modelo,
            ["cpu"] = inventario?.Cpu,
            ["ram_gb"] = inventario?.RamGb is > 0 ? inventario.RamGb : null,
            ["ip"] = maquina.Ip,
            ["mac"] = maquina.Mac,
            ["has_battery"] = temBateria,
        };

        var resp = await EnviarAoSiteAssinadoAsync(HttpMethod.Post, "/api/equipment/auto-register", corpo,
            "Patrimônio cadastrado.", ct);

        if (!resp.Sucesso)
        {
            return (false, null, resp.Mensagem);
        }

        // A success without "patrimony" still returns Sucesso = true, with Patrimonio set to null.
        var patrimonio = resp.Dados is { } dados && dados.TryGetProperty("patrimony", out var pp)
            ? pp.GetString() : null;
        return (true, patrimonio, resp.Mensagem);
    }

    public async Task<(bool Sucesso, string? Versao, string? Sha256, string? Notas, string? Assinatura)> BuscarVersaoDisponivelAsync(CancellationToken ct = default)
    {
        var resp = await EnviarAsync(HttpMethod.Get, "/api/agent/latest-version?component=sentinel", null, ct: ct);

        // A success response with no "data" is reported as failure, because there is no version to
        // compare.
        if (!resp.Sucesso || resp.Dados is not { } dados)
        {
            return (false, null, null, null, null);
        }

        return (true,
            dados.TryGetProperty("version", out var v) ? v.GetString() : null,
            dados.TryGetProperty("sha256", out var s) ? s.GetString() : null,
            dados.TryGetProperty("notes", out var n) ? n.GetString() : null,
            dados.TryGetProperty("signature", out var sig) ? sig.GetString() : null);
    }

    /// <summary>
    /// Baixa o componente publicado "sentinel" para o caminho informado,
    /// assinando a requisição. Em falha, o arquivo no destino continua lá, e a
    /// tentativa seguinte retoma de onde parou com Range.
    /// </summary>
    public Task<bool> BaixarAtualizacaoAsync(string caminhoDestino, CancellationToken ct = default, Action<int>? progresso = null) =>
        BaixarArquivoAsync("/api/agent/download?component=sentinel", caminhoDestino, ct, progresso);

    /// <inheritdoc />
    public async Task<bool> BaixarArquivoAsync(string rota, string caminhoDestino, CancellationToken ct = default,
        Action<int>? progresso = null)
    {
        var chave = ChaveMaquinaStore.Ler();
        if (chave is null)
        {
            return false;
        }

        try
        {
            // HttpClient próprio, fora da fábrica compartilhada: o timeout
            // configurado nela cortaria downloads longos.
            using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
            using var limite = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // This caps the whole transfer, headers and body together, at 30 minutes. The limit is
            // linked to the caller's token, so either one stops the read loop.
            limite.CancelAfter(TimeSpan.FromMinutes(30));

            // Se o arquivo local já tem bytes de uma tentativa anterior cortada,
            // o servidor é instruído a continuar daquele ponto. Se o servidor não
            // entender o Range (200 em vez de 206), o download recomeça do zero.
            var jaBaixado = File.Exists(caminhoDestino) ? new FileInfo(caminhoDestino).Length : 0L;
            using var requisicao = CriarRequisicaoAssinada(BaseUrl, HttpMethod.Get, rota, chave);
            if (jaBaixado > 0)
            {
                requisicao.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(jaBaixado, null);
            }

            using var resposta = await http.SendAsync(requisicao, HttpCompletionOption.ResponseHeadersRead, limite.Token);
            if (!resposta.IsSuccessStatusCode)
            {
                _log.LogWarning("Download da atualização devolveu {Status}.", (int)resposta.StatusCode);
                return false;
            }

            // Append is used only when the server answered 206 and local bytes exist. A 200, even
            // after a Range request, opens the file with Create, which truncates it so the full
            // body is not appended to the stale partial.
            var retomando = resposta.StatusCode == System.Net.HttpStatusCode.PartialContent && jaBaixado > 0;
            await using var origem = await resposta.Content.ReadAsStreamAsync(limite.Token);
            await using var destino = new FileStream(caminhoDestino, retomando ? FileMode.Append : FileMode.Create, FileAccess.Write);

            // For a resumed download, Content-Length covers only the remaining bytes, so the bytes
            // already on disk are added back. For example, 4,000,000 on disk and a Content-Length
            // of 6,000,000 give 10,000,000 in total. After 3,000,000 more bytes are written,
            // progress reports 70.
            var totalEsperado = (resposta.Content.Headers.ContentLength ?? 0L) + (retomando ? jaBaixado : 0L);
            var feito = retomando ? jaBaixado : 0L;
            var buffer = new byte[81920];
            int lidos;
            while ((lidos = await origem.ReadAsync(buffer, limite.Token)) > 0)
            {
                await destino.WriteAsync(buffer.AsMemory(0, lidos), limite.Token);
                feito += lidos;
                if (totalEsperado > 0)
                {
                    // The arithmetic is in long, so feito * 100 does not overflow for large files.
                    // Without a Content-Length the total stays 0 and no progress is reported.
                    progresso?.Invoke((int)(feito * 100 / totalEsperado));
                }
            }

            _log.LogInformation("Atualização baixada ({Modo}).",
                retomando ? $"retomada a partir de {jaBaixado} bytes" : "completa");
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _log.LogWarning(ex, "Download da atualização falhou - retoma de onde parou na próxima tentativa.");
            return false;
        }
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<AcaoRemota>> BuscarAcoesPendentesAsync(CancellationToken ct = default)
    {
        var resp = await EnviarAsync(HttpMethod.Get, "/api/machines/pending-actions", null, ct: ct);
        // A failure, or a "data" value that is not an array, yields an empty list. Callers cannot
        // tell this apart from having no pending actions.
        if (!resp.Sucesso || resp.Dados is not { ValueKind: JsonValueKind.Array } dados)
        {
            return Array.Empty<AcaoRemota>();
        }

        var lista = new List<AcaoRemota>();
        foreach (var item in dados.EnumerateArray())
        {
            // Each item is parsed on its own. A missing "id", or a non-numeric one, makes
            // GetProperty or GetInt64 throw, and only that action is skipped.
            try
            {
                lista.Add(new AcaoRemota(
                    item.GetProperty("id").GetInt64(),
                    item.GetProperty("action_type").GetString() ?? "",
                    item.TryGetProperty("payload", out var p) ? p.Clone() : default));
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Ação remota com formato inesperado ignorada.");
            }
        }
        return lista;
    }

    /// <summary>
    /// Confirma que o servidor reconhece esta máquina: a consulta assinada com a
    /// chave dela só tem sucesso se o servidor aceitar a assinatura.
    /// </summary>
    public async Task<bool> ServidorReconheceMaquinaAsync(CancellationToken ct = default)
    {
        // Any failure, including having no connection, returns false, so false does not
        // necessarily mean the key was rejected.
        var resposta = await EnviarAsync(HttpMethod.Get, "/api/equipment/next-patrimony", null, ct: ct);
        return resposta.Sucesso;
    }

    /// <summary>
    /// Busca o código, a URL e o PNG do QR desta máquina no site (/api/agent/qr),
    /// com a requisição assinada pela chave da máquina e filtrada pelo MAC quando
    /// informado. Devolve null se o servidor recusa ou a resposta vem incompleta.
    /// </summary>
    public async Task<QrMaquina?> BuscarQrMaquinaAsync(string mac = "", CancellationToken ct = default)
    {
        // A blank MAC sends no filter. Otherwise the MAC is escaped so characters such as ':' are
        // carried safely in the query string.
        var caminho = "/api/agent/qr" + (string.IsNullOrWhiteSpace(mac) ? "" : "?mac=" + Uri.EscapeDataString(mac));
        var resp = await EnviarAoSiteAssinadoAsync(HttpMethod.Get, caminho, null, ct: ct);
        if (!resp.Sucesso || resp.Dados is not { ValueKind: JsonValueKind.Object } dados)
        {
            return null;
        }
        static string? Ler(JsonElement e, string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        var codigo = Ler(dados, "codigo");
        var url = Ler(dados, "url");
        var png = Ler(dados, "png_base64");
        // "codigo", "url" and "png_base64" must all be strings. "patrimony" is optional and may be
        // null.
        return codigo is null || url is null || png is null
            ? null
            : new QrMaquina(codigo, url, Ler(dados, "patrimony"), png);
    }

    /// <inheritdoc />
    public async Task<bool> ConfirmarAcaoAsync(long id, bool sucesso, string? mensagemErro, CancellationToken ct = default)
    {
        var corpo = new Dictionary<string, object?>
        {
            ["status"] = sucesso ? "applied" : "error",
            ["error_message"] = mensagemErro,
        };
        var resp = await EnviarAsync(HttpMethod.Post, $"/api/machines/pending-actions/{id}/ack", corpo, ct: ct);
        return resp.Sucesso;
    }

    /// <summary>
    /// This goes to BaseUrl, signed with the machine key like every other call. The credentials
    /// travel only in the JSON body.
    /// </summary>
    public Task<ResultadoApi> AutenticarAdminAsync(string usuario, string senha, CancellationToken ct = default) =>
        EnviarAsync(HttpMethod.Post, "/api/agent/admin-login",
            new Dictionary<string, object?>
            {
                ["username"] = usuario,
                ["password"] = senha,
                ["machine"] = _identidade.Hostname,
            },
            mensagemSucesso: "Autenticado.", ct: ct);

    /// <inheritdoc />
    public async Task<ResultadoPatrimonio> VerificarPatrimonioAsync(CancellationToken ct = default)
    {
        // The serial is escaped, because the machine's serial may contain characters that are not
        // valid in a URL.
        var caminho = $"/api/equipment/next-patrimony?serial={Uri.EscapeDataString(_identidade.Serial)}";
        var resp = await EnviarAsync(HttpMethod.Get, caminho, null, ct: ct);
        if (!resp.Sucesso || resp.Dados is not { } dados)
        {
            return new ResultadoPatrimonio(false, null, null, false);
        }

        var patrimonio = dados.TryGetProperty("patrimony", out var p) ? p.GetString() : null;
        var hostEquip = dados.TryGetProperty("hostname", out var h) && h.ValueKind == JsonValueKind.String
            ? h.GetString() : null;
        // Only a JSON true counts. A string "true", a 1 or a missing field all mean "not
        // registered".
        var jaCadastrado = dados.TryGetProperty("already_registered", out var ja)
            && ja.ValueKind == JsonValueKind.True;

        return new ResultadoPatrimonio(true, patrimonio, hostEquip, jaCadastrado);
    }

    /// <inheritdoc />
    public async Task<(bool Sucesso, string? Mensagem, IReadOnlyList<ItemEquipamento> Itens)> BuscarEquipamentosAsync(
        string termo, CancellationToken ct = default)
    {
        var caminho = $"/api/equipment/search-devolucao?q={Uri.EscapeDataString(termo)}";
        var resp = await EnviarAoSiteAssinadoAsync(HttpMethod.Get, caminho, null, ct: ct);
        if (!resp.Sucesso)
        {
            return (false, resp.Mensagem, Array.Empty<ItemEquipamento>());
        }

        if (resp.Dados is not { ValueKind: JsonValueKind.Array } dados)
        {
            return (false, "Resposta inesperada do servidor.", Array.Empty<ItemEquipamento>());
        }

        // An item without "equipment_id" becomes Id 0, and missing text fields become empty
        // strings instead of dropping the item.
        var itens = dados.EnumerateArray().Select(item => new ItemEquipamento(
            JsonPadrao.LerInt(item, "equipment_id") ?? 0,
            JsonPadrao.LerTexto(item, "patrimony") ?? "",
            JsonPadrao.LerTexto(item, "equipment_name") ?? "",
            JsonPadrao.LerTexto(item, "equipment_type"),
            JsonPadrao.LerInt(item, "employee_id"),
            JsonPadrao.LerTexto(item, "employee_name"),
            JsonPadrao.LerTexto(item, "employee_email"),
            JsonPadrao.LerInt(item, "term_id"))).ToList();

        return (true, "", itens);
    }

    /// <inheritdoc />
    public async Task<(bool Sucesso, string? Mensagem, IReadOnlyList<ItemPeriferico> Itens)> BuscarPerifericosDisponiveisAsync(
        string? termo = null, CancellationToken ct = default)
    {
        // Periféricos, celular e chip cabem no vínculo acessório↔computador.
        // O filtro por tipo e por termo é feito no cliente.
        var tiposAcessorio = new[] { "Periférico", "Celular", "Chip" };

        // status=disponivel restringe a lista aos equipamentos disponíveis;
        // limit=500 evita que a listagem venha truncada no tamanho padrão.
        var resp = await EnviarAoSiteAssinadoAsync(HttpMethod.Get,
            "/api/equipment?status=disponivel&limit=500", null, ct: ct);
        if (!resp.Sucesso)
        {
            return (false, resp.Mensagem, Array.Empty<ItemPeriferico>());
        }

        if (resp.Dados is not { ValueKind: JsonValueKind.Array } dados)
        {
            return (false, "Resposta inesperada do servidor.", Array.Empty<ItemPeriferico>());
        }

        var itens = new List<ItemPeriferico>();
        foreach (var item in dados.EnumerateArray())
        {
            var tipo = JsonPadrao.LerTexto(item, "type");
            // The type must exactly match one of the three names, including case and accents.
            // Items without "type" are excluded.
            if (tipo is null || !tiposAcessorio.Contains(tipo))
            {
                continue;
            }
            var patrimonio = JsonPadrao.LerTexto(item, "patrimony") ?? "";
            var nome = JsonPadrao.LerTexto(item, "name") ?? "";
            // A blank term keeps everything. Otherwise the term must appear, ignoring case, in
            // either the patrimony or the name.
            if (!string.IsNullOrWhiteSpace(termo)
                && !patrimonio.Contains(termo, StringComparison.OrdinalIgnoreCase)
                && !nome.Contains(termo, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            itens.Add(new ItemPeriferico(
                JsonPadrao.LerInt(item, "id") ?? 0,
                patrimonio,
                nome,
                tipo));
        }

        return (true, "", itens);
    }

    /// <inheritdoc />
    public async Task<(bool Sucesso, string? Mensagem, IReadOnlyList<LocalAlocacao> Locais)> ListarLocaisAlocacaoAsync(
        CancellationToken ct = default)
    {
        // Catálogo dos locais de alocação válidos, lido do site.
        var resp = await EnviarAoSiteAssinadoAsync(HttpMethod.Get, "/api/locais-alocacao", null, ct: ct);
        if (!resp.Sucesso)
        {
            return (false, resp.Mensagem, Array.Empty<LocalAlocacao>());
        }

        if (resp.Dados is not { ValueKind: JsonValueKind.Array } dados)
        {
            return (false, "Resposta inesperada do servidor.", Array.Empty<LocalAlocacao>());
        }

        var locais = new List<LocalAlocacao>();
        foreach (var item in dados.EnumerateArray())
        {
            var codigo = JsonPadrao.LerTexto(item, "codigo");
            var nome = JsonPadrao.LerTexto(item, "nome");
            if (string.IsNullOrWhiteSpace(codigo) || string.IsNullOrWhiteSpace(nome))
            {
                continue;
            }
            // Only an explicit false excludes a location. A missing "ativo" counts as active.
            if (item.TryGetProperty("ativo", out var ativo) && ativo.ValueKind == JsonValueKind.False)
            {
                continue; // local inativo não é mais válido para novo registro
            }
            // Description is required only when the field is a JSON true.
            var exigeDescricao = item.TryGetProperty("exige_descricao", out var ed)
                && ed.ValueKind == JsonValueKind.True;
            locais.Add(new LocalAlocacao(codigo, nome, exigeDescricao));
        }

        return (true, "", locais);
    }

    /// <inheritdoc />
    public Task<ResultadoApi> RegistrarTermoAsync(
        Dictionary<string, object?> payload, CancellationToken ct = default) =>
        EnviarAoSiteAssinadoAsync(HttpMethod.Post, "/api/termos", payload,
            mensagemSucesso: "Termo registrado com sucesso.", ct: ct);

    /// <inheritdoc />
    public Task<ResultadoApi> RegistrarDevolucaoAsync(
        Dictionary<string, object?> payload, CancellationToken ct = default) =>
        EnviarAoSiteAssinadoAsync(HttpMethod.Post, "/api/devolucoes", payload,
            mensagemSucesso: "Devolução registrada com sucesso.", ct: ct);

    /// <inheritdoc />
    public Task<ResultadoApi> IncluirUsuarioAsync(
        int equipamentoId, Dictionary<string, object?> payload, CancellationToken ct = default) =>
        EnviarAoSiteAssinadoAsync(HttpMethod.Post, $"/api/equipment/{equipamentoId}/checkout", payload,
            mensagemSucesso: "Usuário vinculado e termo gerado.", ct: ct);
}
