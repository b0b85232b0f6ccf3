using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using Sentinel.Core.Armazenamento;
using Sentinel.Core.Ativacao;
using Sentinel.Core.Atualizacao;
using Sentinel.Core.Modelos;
using Sentinel.Core.Provisionamento;
using Sentinel.Core.Registro;
using Sentinel.Core.Seguranca;
using Sentinel.Service.Modulos;

namespace Sentinel.Tests;

/// <summary>Os módulos do serviço, ciclo a ciclo como o laço os roda, contra o portal respondido localmente.</summary>
public sealed class ServicoTests : TesteComDiretorio
{
    private const string Tag = "ESTACAOLABORATORIO01";
    private readonly List<(string Rota, string Corpo)> _recebidos = [];

    private HttpResponseMessage Portal(HttpRequestMessage pedido, Func<string, HttpResponseMessage?> responder)
    {
        var rota = pedido.RequestUri!.PathAndQuery;
        lock (_recebidos) _recebidos.Add((rota, pedido.Content?.ReadAsStringAsync().Result ?? ""));
        return responder(rota) ?? Resposta(200, """{"message":"ok"}""");
    }

    private static async Task<T> Ciclo<T>(ServiceProvider sp) where T : ModuloBase
    {
        var modulo = sp.GetServices<ModuloBase>().OfType<T>().Single();
        await modulo.ExecutarUmCicloAsync(sp.GetRequiredService<RegistroSaudeModulos>(), default);
        return modulo;
    }

    private static void Ativar()
    {
        AtivacaoStore.Atualizar(a => a.Estado = EstadoAtivacao.Ativado);
        ChaveMaquinaStore.Salvar("km-1");
    }

    [Fact]
    public async Task Laco_espera_a_ativacao_conta_a_falha_e_segue_ate_o_cancelamento()
    {
        var saude = new RegistroSaudeModulos();
        using var cancelar = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var modulo = new ModuloDeTeste(n => { if (n == 3) cancelar.Cancel(); });

        await modulo.ExecutarUmCicloAsync(saude, default);
        Assert.Equal(0, modulo.Ciclos);

        Ativar();
        await modulo.RodarAsync(saude, cancelar.Token);

        var s = saude.Instantaneo().Single();
        Assert.Equal((3, 3L, 0, (string?)null), (modulo.Ciclos, s.TotalExecucoes, s.FalhasConsecutivas, s.UltimoErro));
        Assert.NotNull(s.UltimaFalhaUtc);
    }

    [Fact]
    public async Task Status_cadastra_o_patrimonio_uma_vez_so()
    {
        Ativar();
        var sp = Montar(p => Portal(p, rota => rota == "/api/equipment/auto-register"
            ? Resposta(200, """{"data":{"patrimony":"PT-9"}}""") : null));

        await Ciclo<ModuloStatus>(sp);
        await Ciclo<ModuloStatus>(sp);

        Assert.Equal(("PT-9", "PT-9"), (PatrimonioStore.Ler(), EstadoAgenteStore.Ler().Patrimonio));
        var cadastro = Assert.Single(_recebidos, r => r.Rota == "/api/equipment/auto-register");
        Assert.Contains("\"serial\":\"SER123\"", cadastro.Corpo);
    }

    [Fact]
    public async Task Inventario_bateria_e_localizacao_entram_na_telemetria_enviada()
    {
        Ativar();
        ConsentimentoStore.Salvar(new Consentimento { Aceito = true, Ativo = true, AceitoEmUtc = DateTime.UtcNow });
        LocalizacaoStore.Salvar(new LocalizacaoInfo { Latitude = -23.5, Longitude = -46.6, Fonte = FonteLocalizacao.Windows });
        var sp = Montar(p => Portal(p, _ => null));

        await Ciclo<ModuloInventario>(sp);
        await Ciclo<ModuloBateria>(sp);
        await Ciclo<ModuloLocalizacao>(sp);
        await Ciclo<ModuloTelemetria>(sp);

        Assert.All(sp.GetRequiredService<RegistroSaudeModulos>().Instantaneo(), m => Assert.Equal(0, m.FalhasConsecutivas));
        var telemetria = Assert.Single(_recebidos, r => r.Rota == "/api/telemetry").Corpo;
        Assert.Contains("\"hostname\":\"PC-01\"", telemetria);
        Assert.Contains("\"inventory\":{", telemetria);
        Assert.Contains("\"source\":\"Cache\"", telemetria);
        var estado = EstadoAgenteStore.Ler();
        Assert.Equal((1, FonteLocalizacao.Cache), (estado.EnviosComSucesso, estado.UltimaLocalizacao?.Fonte));
        Assert.NotNull(estado.UltimoInventario);
    }

    [Fact]
    public async Task Eventos_avancam_o_checkpoint_e_esperam_o_intervalo()
    {
        Ativar();
        var sp = Montar(p => Portal(p, _ => null));

        await Ciclo<ModuloEventos>(sp);
        var primeiro = EstadoAgenteStore.Ler().UltimoEnvioEventosUtc;
        await Ciclo<ModuloEventos>(sp);

        Assert.NotNull(primeiro);
        Assert.Equal(primeiro, EstadoAgenteStore.Ler().UltimoEnvioEventosUtc);
        Assert.InRange(DateTime.UtcNow - CheckpointEventosStore.LerUltimoEnvio(), TimeSpan.Zero, TimeSpan.FromMinutes(1));
    }

    [Fact]
    public async Task Acoes_remotas_vao_ao_executor_do_tipo_e_cada_uma_e_confirmada()
    {
        Ativar();
        var sp = Montar(p => Portal(p, rota => rota == "/api/machines/pending-actions" ? Resposta(200, """
            {"data":[{"id":1,"action_type":"force_update"},{"id":2,"action_type":"RENAME_COMPUTER","payload":{"new_name":"nome inválido"}},
                     {"id":3,"action_type":"deactivate_machine"},{"id":4,"action_type":"forcar-coleta"}]}
            """) : null));

        try
        {
            await Ciclo<ModuloAcoesRemotas>(sp);

            var acks = _recebidos.Where(r => r.Rota.EndsWith("/ack")).ToList();
            Assert.Equal(4, acks.Count);
            Assert.Contains("\"status\":\"applied\"", acks[0].Corpo);
            Assert.Contains("Nome de computador inv", acks[1].Corpo);
            Assert.Contains("\"status\":\"applied\"", acks[2].Corpo);
            Assert.Contains("suportado por esta", acks[3].Corpo);
            Assert.True(ProgressoAtualizacao.ForcarAgora && EstadoAgenteStore.Ler().AtualizacaoForcada);
            Assert.True(DesativacaoStore.Existe());
        }
        finally
        {
            ProgressoAtualizacao.ForcarAgora = false;
        }
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Atualizacao_forcada_baixa_o_pacote_e_so_o_guarda_se_o_sha256_confere(bool confere)
    {
        Ativar();
        var pacote = RandomNumberGenerator.GetBytes(1000);
        var sha = Convert.ToHexString(SHA256.HashData(confere ? pacote : [1]));
        using var download = new PortalNaPorta(_ => (200, pacote));
        var sp = Montar(p => Portal(p, rota => rota.StartsWith("/api/agent/latest-version")
            ? Resposta(200, $$$"""{"data":{"version":"9.9.9","sha256":"{{{sha}}}"}}""") : null),
            new() { ["Sentinel:BaseUrl"] = download.Url });

        ProgressoAtualizacao.ForcarAgora = true;
        try
        {
            await Ciclo<ModuloAtualizacao>(sp);
        }
        finally
        {
            ProgressoAtualizacao.ForcarAgora = false;
        }

        Assert.Equal(confere, File.Exists(DiretorioCompartilhado.Arquivo("sentinel_9.9.9.zip")));
        Assert.Equal(confere, sp.GetRequiredService<IAutoAtualizador>().AtualizacaoPendente);
        Assert.Equal(confere ? "baixado" : "erro", ProgressoAtualizacao.UltimaFase);
    }

    [Fact]
    public async Task Desativacao_roda_sem_ativacao_e_entrega_a_remocao_a_um_script()
    {
        DesativacaoStore.Criar();
        var antes = DateTime.UtcNow.AddSeconds(-1);
        var sp = Montar(p => Portal(p, _ => null));

        await Ciclo<ModuloDesativacao>(sp);

        var script = Directory.GetFiles(Path.GetTempPath(), "sentinel_desativar_*.ps1")
            .Single(f => File.GetLastWriteTimeUtc(f) >= antes);
        var texto = File.ReadAllText(script);
        File.Delete(script);
        Assert.Contains($"Get-Process -Id {Environment.ProcessId}", texto);
        Assert.Contains("sc.exe delete 'SentinelAgent'", texto);
    }

    [Fact]
    public async Task Provisionamento_pedido_pelo_painel_e_respondido_com_o_mesmo_id()
    {
        Ativar();
        var pedido = new SolicitacaoProvisionamento { InstalarProgramas = true, UrlSharePoint = "https://127.0.0.1/instalador.exe" };
        Assert.True(ProvisionamentoStore.SalvarSolicitacao(pedido));
        var sp = Montar(p => Portal(p, _ => null));

        await Ciclo<ModuloProvisionamento>(sp);

        var resultado = ProvisionamentoStore.LerResultado();
        Assert.Equal(pedido.Id, resultado?.Id);
        Assert.Equal("Programas", Assert.Single(resultado!.Passos).Passo);
        Assert.Null(ProvisionamentoStore.LerSolicitacao());
    }

    [Fact]
    public async Task Partida_anota_versao_e_inicio_e_retoma_a_ativacao_pendente()
    {
        AtivacaoStore.Atualizar(a => (a.Estado, a.ChaveProdutoNormalizada) = (EstadoAtivacao.Pendente, Tag));
        var sp = Montar(p => Portal(p, rota => rota == "/api/agent/activate"
            ? Resposta(200, """{"data":{"machine_key":"km-2"}}""") : null));
        var agente = sp.GetServices<IHostedService>().Single();

        await agente.StartAsync(default);
        for (var i = 0; i < 100 && AtivacaoStore.Ler().Estado != EstadoAtivacao.Ativado; i++) await Task.Delay(50);
        await agente.StopAsync(default);

        Assert.Equal(EstadoAtivacao.Ativado, AtivacaoStore.Ler().Estado);
        var estado = EstadoAgenteStore.Ler();
        Assert.NotNull(estado.VersaoAgente);
        Assert.InRange(DateTime.UtcNow - estado.IniciadoEmUtc!.Value, TimeSpan.Zero, TimeSpan.FromMinutes(1));
    }

    [Fact]
    public void Executavel_com_a_chave_ativa_e_sai_com_o_codigo_da_resposta()
    {
        using var portal = new PortalNaPorta(_ => (200, """{"data":{"machine_key":"km-3"}}"""u8.ToArray()));

        var saida = typeof(ModuloBase).Assembly.EntryPoint!.Invoke(null, [new[] { Tag, "--Sentinel:BaseUrl=" + portal.Url }]);

        Assert.Equal((0, EstadoAtivacao.Ativado), (saida, AtivacaoStore.Ler().Estado));
    }

    private sealed class ModuloDeTeste(Action<int> aoCiclo) : ModuloBase(NullLogger.Instance)
    {
        public int Ciclos { get; private set; }
        public override string Nome => "Teste";
        public override TimeSpan Intervalo => TimeSpan.FromMilliseconds(10);

        protected override Task ExecutarCicloAsync(CancellationToken ct)
        {
            aoCiclo(++Ciclos);
            return Ciclos == 1 ? throw new InvalidOperationException("falhou") : Task.CompletedTask;
        }
    }

    /// <summary>Portal de verdade numa porta livre de 127.0.0.1, para o que não passa pela fábrica de HttpClient.</summary>
    private sealed class PortalNaPorta : IDisposable
    {
        private readonly HttpListener _ouvinte = new();

        public PortalNaPorta(Func<HttpListenerRequest, (int Status, byte[] Corpo)> responder)
        {
            Url = PortaLivre();
            _ouvinte.Prefixes.Add(Url + "/");
            _ouvinte.Start();
            _ = Task.Run(async () =>
            {
                while (_ouvinte.IsListening)
                {
                    try
                    {
                        var contexto = await _ouvinte.GetContextAsync();
                        var (status, corpo) = responder(contexto.Request);
                        contexto.Response.StatusCode = status;
                        await contexto.Response.OutputStream.WriteAsync(corpo);
                        contexto.Response.Close();
                    }
                    catch (Exception) when (!_ouvinte.IsListening)
                    {
                    }
                }
            });
        }

        public string Url { get; }

        public static string PortaLivre()
        {
            var tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            var porta = ((IPEndPoint)tcp.LocalEndpoint).Port;
            tcp.Stop();
            return $"http://127.0.0.1:{porta}";
        }

        public void Dispose() => _ouvinte.Close();
    }
}
