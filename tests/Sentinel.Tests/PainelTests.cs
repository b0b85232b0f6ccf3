using Microsoft.Extensions.DependencyInjection;
using Sentinel.Core.Api;
using Sentinel.Core.Armazenamento;
using Sentinel.Core.Autenticacao;
using Sentinel.Core.Chaves;
using Sentinel.Core.Coleta;
using Sentinel.Core.Configuracao;
using Sentinel.Core.Seguranca;

namespace Sentinel.Tests;

/// <summary>As chamadas da Core por trás das ações do painel admin (a WPF não roda aqui).</summary>
public sealed class PainelTests : TesteComDiretorio
{
    private static readonly Dictionary<string, string?> ComSite = new()
    {
        ["Sentinel:BaseUrl"] = "http://127.0.0.1:5999",
        ["Sentinel:AuthBaseUrl"] = "http://127.0.0.1:5998",
    };

    private readonly List<(HttpRequestMessage Pedido, string Corpo)> _recebidos = [];

    public PainelTests() => ChaveMaquinaStore.Salvar("km");

    private HttpResponseMessage Anotar(HttpRequestMessage pedido, HttpResponseMessage resposta)
    {
        _recebidos.Add((pedido, pedido.Content?.ReadAsStringAsync().Result ?? ""));
        return resposta;
    }

    [Fact]
    public async Task Sincronizar_agora_coleta_envia_a_telemetria_e_anota_o_envio()
    {
        var sp = Montar(p => Anotar(p, Resposta(200, "{}")));

        var resultado = await sp.GetRequiredService<SincronizacaoManual>().ExecutarAsync();

        Assert.True(resultado.Sucesso, resultado.Mensagem);
        Assert.Equal("/api/telemetry", Assert.Single(_recebidos).Pedido.RequestUri!.AbsolutePath);
        var estado = EstadoAgenteStore.Ler();
        Assert.Equal(1, estado.EnviosComSucesso);
        Assert.NotNull(estado.UltimoEnvioUtc);
    }

    [Fact]
    public async Task Termo_devolucao_e_vinculo_vao_ao_site_e_o_termo_da_fila_sai_igual()
    {
        var api = Montar(p => Anotar(p, Resposta(201, "{}")), ComSite).GetRequiredService<ISentinelApiClient>();
        var termo = new Dictionary<string, object?>
        {
            ["patrimony"] = "PT-7",
            ["employee"] = new Dictionary<string, object?> { ["name"] = "Ana", ["email"] = "ana@x" },
            ["location"] = new Dictionary<string, object?> { ["codigo"] = "MTZ", ["descricao"] = null },
        };
        FilaOffline.Adicionar(termo, "Termo PT-7");

        Assert.True((await api.RegistrarTermoAsync(termo)).Sucesso);
        Assert.True((await api.RegistrarTermoAsync(FilaOffline.Reenviaveis()[0].Payload)).Sucesso);
        Assert.True((await api.RegistrarDevolucaoAsync(new() { ["term_id"] = 9 })).Sucesso);
        Assert.True((await api.IncluirUsuarioAsync(7, new() { ["equipment_id"] = 7 })).Sucesso);

        Assert.Equal(["/api/termos", "/api/termos", "/api/devolucoes", "/api/equipment/7/checkout"],
            _recebidos.Select(r => r.Pedido.RequestUri!.AbsolutePath));
        Assert.All(_recebidos, r => Assert.Equal(5998, r.Pedido.RequestUri!.Port));
        Assert.All(_recebidos, r => Assert.True(r.Pedido.Headers.Contains("X-Machine-Hash")));
        Assert.Equal(_recebidos[0].Corpo, _recebidos[1].Corpo);
        Assert.Contains("""
            "employee":{"name":"Ana","email":"ana@x"},"location":{"codigo":"MTZ","descricao":null}
            """, _recebidos[0].Corpo);
    }

    [Fact]
    public async Task Buscas_do_painel_leem_o_site_e_deixam_de_fora_o_que_a_tela_nao_oferece()
    {
        var api = Montar(p => p.RequestUri!.AbsolutePath switch
        {
            "/api/equipment/search-devolucao" => Resposta(200, """
                {"data":[{"equipment_id":"7","patrimony":"PT-7","equipment_name":"Note","equipment_type":"Notebook","employee_id":3,"employee_name":"Ana","term_id":9}]}
                """),
            "/api/equipment" => Resposta(200, """
                {"data":[{"id":1,"patrimony":"PF-1","name":"Mouse","type":"Periférico"},{"id":2,"patrimony":"PF-2","name":"Teclado","type":"Periférico"},
                         {"id":3,"patrimony":"NB-1","name":"Mouse pad","type":"Notebook"}]}
                """),
            _ => Resposta(200, """
                {"data":[{"codigo":"MTZ","nome":"Matriz"},{"codigo":"FIL","nome":"Filial","ativo":false},
                         {"codigo":"OUT","nome":"Outros","exige_descricao":true},{"nome":"Sem código"}]}
                """),
        }, ComSite).GetRequiredService<ISentinelApiClient>();

        var (_, _, equipamentos) = await api.BuscarEquipamentosAsync("PT-7");
        var (_, _, perifericos) = await api.BuscarPerifericosDisponiveisAsync("mouse");
        var (_, _, locais) = await api.ListarLocaisAlocacaoAsync();

        Assert.Equal(new ItemEquipamento(7, "PT-7", "Note", "Notebook", 3, "Ana", null, 9), Assert.Single(equipamentos));
        Assert.Equal(1, Assert.Single(perifericos).Id);
        Assert.Equal([new LocalAlocacao("MTZ", "Matriz", false), new LocalAlocacao("OUT", "Outros", true)], locais);
    }

    [Fact]
    public async Task Qr_completo_do_site_vai_ao_cache_e_o_incompleto_e_ignorado()
    {
        var completo = true;
        var api = Montar(_ => Resposta(200, completo
            ? """{"data":{"codigo":"Q1","url":"http://127.0.0.1/q/Q1","png_base64":"iVBORw0K","patrimony":"PT-7"}}"""
            : """{"data":{"codigo":"Q1","url":"http://127.0.0.1/q/Q1"}}""")).GetRequiredService<ISentinelApiClient>();

        var qr = await api.BuscarQrMaquinaAsync();
        QrCacheStore.Salvar(qr!);
        completo = false;

        Assert.Equal(new QrMaquina("Q1", "http://127.0.0.1/q/Q1", "PT-7", "iVBORw0K"), qr);
        Assert.Null(await api.BuscarQrMaquinaAsync());
        Assert.Equal(qr, QrCacheStore.Ler());
    }

    [Fact]
    public void Configuracao_do_painel_vai_a_pasta_protegida_com_o_autor()
    {
        Assert.Null(ConfiguracaoLocalStore.Ler().OcultarBandeja);

        Assert.True(ConfiguracaoLocalStore.Salvar(new ConfiguracaoLocal { OcultarBandeja = true, EnviarChavesAoEntrar = true }, "ana"));

        var lida = ConfiguracaoLocalStore.Ler();
        Assert.Equal((true, true, "ana"), (lida.OcultarBandeja, lida.EnviarChavesAoEntrar, lida.AlteradoPor));
        Assert.True(File.Exists(PastaProtegida.Arquivo(ConfiguracaoLocalStore.Arquivo)));
    }

    [Fact]
    public async Task Envio_de_chaves_so_depois_do_login_pelo_site_e_com_o_token_dele()
    {
        var sp = Montar(p => Anotar(p, Resposta(200, "{}")), ComSite);
        var envio = sp.GetRequiredService<EnvioChavesSite>();

        Assert.Equal("Entre pelo site para enviar as chaves.", (await envio.EnviarAsync()).Mensagem);
        Assert.Empty(_recebidos);

        sp.GetRequiredService<SessaoAdmin>().Iniciar(ResultadoAutenticacao.Ok(MetodoAutenticacao.CredencialServidor, "ana", "tok"));
        Assert.True((await envio.EnviarAsync()).Sucesso);

        var (pedido, corpo) = Assert.Single(_recebidos);
        Assert.Equal("http://127.0.0.1:5998/api/agent/keys", pedido.RequestUri!.ToString());
        Assert.Equal("Bearer tok", pedido.Headers.Authorization!.ToString());
        Assert.Contains("\"serial\":\"SER123\"", corpo);
    }

    [Fact]
    public async Task Login_pelo_site_abre_o_navegador_e_volta_pela_porta_local_com_o_token()
    {
        // Navegador de teste: o xdg-open que o .NET chama no Linux só anota o endereço aberto.
        var pasta = Directory.CreateTempSubdirectory("navegador").FullName;
        var anotado = Path.Combine(pasta, "url");
        var script = Path.Combine(pasta, "xdg-open");
        File.WriteAllText(script, $"#!/bin/sh\necho \"$1\" > '{anotado}.tmp' && mv '{anotado}.tmp' '{anotado}'\n");
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", pasta + ":" + path);
        try
        {
            var tarefa = Montar(_ => Resposta(404)).GetRequiredService<LoginNavegador>().AutenticarAsync();
            for (var i = 0; i < 200 && !File.Exists(anotado); i++) await Task.Delay(50);
            var url = new Uri(File.ReadAllText(anotado).Trim());
            var consulta = System.Web.HttpUtility.ParseQueryString(url.Query);
            using var navegador = new HttpClient();
            var alheio = await navegador.GetAsync($"{consulta["redirect_uri"]}?state=outro&token=x&username=y");
            var volta = await navegador.GetAsync($"{consulta["redirect_uri"]}?state={consulta["state"]}&token=tok&username=ana");
            var resultado = await tarefa;

            Assert.Equal(("http://127.0.0.1:5999/agent/login", "PC-01"), (url.GetLeftPart(UriPartial.Path), consulta["machine"]));
            Assert.Equal((400, 200), ((int)alheio.StatusCode, (int)volta.StatusCode));
            Assert.Equal((true, "ana", "tok"), (resultado.Sucesso, resultado.Identificacao, resultado.TokenSite));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
            Directory.Delete(pasta, recursive: true);
        }
    }
}
