using Microsoft.Extensions.DependencyInjection;
using Sentinel.Core.Armazenamento;
using Sentinel.Core.Ativacao;
using Sentinel.Core.Seguranca;

namespace Sentinel.Tests;

public sealed class AtivacaoTests : TesteComDiretorio
{
    private static readonly string Chave = ChaveProduto.Gerar(new byte[24]);

    [Fact]
    public async Task Ativacao_aprovada_grava_a_chave_da_maquina_e_sai_com_0()
    {
        var ativacao = Montar(_ => Resposta(200, """{"data":{"machine_key":"km-1","patrimony":"PT-7"}}"""))
            .GetRequiredService<IServicoAtivacao>();

        var resposta = await ativacao.AtivarAsync(Chave, "teste");

        Assert.Equal((ResultadoAtivacao.Ativado, 0, "PT-7"), (resposta.Resultado, resposta.CodigoSaida, resposta.Patrimonio));
        Assert.Equal("km-1", ChaveMaquinaStore.Ler());
        Assert.Equal(EstadoAtivacao.Ativado, AtivacaoStore.Ler().Estado);
        Assert.Equal("PT-7", PatrimonioStore.Ler());
        Assert.True(ChaveBackupPainel.Existe);
    }

    [Theory]
    [InlineData(202, """{"message":"Aguardando liberação"}""", ResultadoAtivacao.SemConexao, 3, EstadoAtivacao.Pendente)]
    [InlineData(403, """{"message":"Chave revogada"}""", ResultadoAtivacao.Recusado, 2, EstadoAtivacao.Recusado)]
    [InlineData(503, "", ResultadoAtivacao.SemConexao, 3, EstadoAtivacao.Pendente)]
    [InlineData(200, """{"data":{"patrimony":"PT-7"}}""", ResultadoAtivacao.Erro, 1, EstadoAtivacao.Pendente)]
    public async Task Resposta_do_portal_define_resultado_codigo_de_saida_e_estado(
        int status, string corpo, ResultadoAtivacao resultado, int codigo, EstadoAtivacao estado)
    {
        var ativacao = Montar(_ => Resposta(status, corpo)).GetRequiredService<IServicoAtivacao>();

        var resposta = await ativacao.AtivarAsync(Chave, "teste");

        Assert.Equal((resultado, codigo), (resposta.Resultado, resposta.CodigoSaida));
        Assert.Equal(estado, AtivacaoStore.Ler().Estado);
        Assert.Null(ChaveMaquinaStore.Ler());
    }

    [Fact]
    public async Task Chave_em_formato_invalido_nao_chama_o_portal_e_sai_com_2()
    {
        var ativacao = Montar(_ => Resposta(200)).GetRequiredService<IServicoAtivacao>();

        var resposta = await ativacao.AtivarAsync("ABCDE-12345", "teste");

        Assert.Equal((ResultadoAtivacao.FormatoInvalido, 2), (resposta.Resultado, resposta.CodigoSaida));
        Assert.Equal(0, Chamadas);
    }

    [Fact]
    public async Task Sem_rede_fica_pendente_e_a_retomada_conclui()
    {
        var ativacao = Montar(_ => Chamadas == 1
            ? throw new HttpRequestException("sem rede")
            : Resposta(200, """{"machine_key":"km-2"}""")).GetRequiredService<IServicoAtivacao>();

        Assert.Equal(3, (await ativacao.AtivarAsync(Chave, "instalador")).CodigoSaida);
        Assert.Equal(EstadoAtivacao.Pendente, AtivacaoStore.Ler().Estado);

        var retomada = await ativacao.RetomarPendenteAsync();

        Assert.Equal(ResultadoAtivacao.Ativado, retomada.Resultado);
        Assert.Equal(2, AtivacaoStore.Ler().Tentativas);
        Assert.Equal("km-2", ChaveMaquinaStore.Ler());
    }
}
