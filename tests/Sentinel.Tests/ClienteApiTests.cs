using Microsoft.Extensions.DependencyInjection;
using Sentinel.Core.Api;
using Sentinel.Core.Seguranca;

namespace Sentinel.Tests;

public sealed class ClienteApiTests : TesteComDiretorio
{
    public ClienteApiTests() => ChaveMaquinaStore.Salvar("km");

    [Fact]
    public async Task Resposta_de_sucesso_entrega_o_campo_data()
    {
        string? caminho = null;
        var api = Montar(pedido =>
        {
            caminho = pedido.RequestUri!.PathAndQuery;
            return Resposta(200, """{"data":{"patrimony":"PT-9","hostname":"PC-01","already_registered":true}}""");
        }).GetRequiredService<ISentinelApiClient>();

        var resultado = await api.VerificarPatrimonioAsync();

        Assert.Equal("/api/equipment/next-patrimony?serial=SER123", caminho);
        Assert.Equal(new ResultadoPatrimonio(true, "PT-9", "PC-01", true), resultado);
    }

    [Theory]
    [InlineData(400, """{"message":"Serial desconhecido"}""", "Serial desconhecido")]
    [InlineData(404, "<html>não achei</html>", "Erro HTTP 404")]
    public async Task Erro_do_portal_traz_a_message_e_nao_e_repetido(int status, string corpo, string mensagem)
    {
        var api = Montar(_ => Resposta(status, corpo)).GetRequiredService<ISentinelApiClient>();

        var resultado = await api.EnviarAsync(HttpMethod.Post, "/api/telemetry", new { });

        Assert.Equal(mensagem, resultado.Mensagem);
        Assert.Equal(status, (int?)resultado.Status);
        Assert.False(resultado.FalhaConexao);
        Assert.Equal(1, Chamadas);
    }

    [Fact]
    public async Task Status_transitorio_e_repetido_ate_o_portal_responder()
    {
        var api = Montar(_ => Chamadas == 1
            ? Resposta(503)
            : Resposta(200, """{"data":[{"id":7,"action_type":"force_update","payload":{}}]}""")).GetRequiredService<ISentinelApiClient>();

        var acoes = await api.BuscarAcoesPendentesAsync();

        Assert.Equal(7, Assert.Single(acoes).Id);
        Assert.Equal(2, Chamadas);
    }

    [Fact]
    public async Task Sem_rede_volta_como_falha_de_conexao_para_a_fila_offline()
    {
        var api = Montar(_ => throw new HttpRequestException("recusada")).GetRequiredService<ISentinelApiClient>();

        var resultado = await api.RegistrarTermoAsync(new() { ["equipment_id"] = 1 });

        Assert.False(resultado.Sucesso);
        Assert.True(resultado.FalhaConexao);
        Assert.Equal(3, Chamadas);
    }
}
