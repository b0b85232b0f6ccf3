using Sentinel.Core.Armazenamento;

namespace Sentinel.Tests;

public sealed class FilaOfflineTests : TesteComDiretorio
{
    [Fact]
    public void Item_guardado_e_reenviavel_e_sai_da_fila_ao_ser_enviado()
    {
        var item = FilaOffline.Adicionar(new() { ["equipment_id"] = 42 }, "Termo PT-1");

        var guardado = Assert.Single(FilaOffline.Reenviaveis());
        Assert.Equal(42, FilaOffline.LerEquipmentId(guardado.Payload));
        FilaOffline.MarcarEnviado(item.Id);

        Assert.Empty(FilaOffline.Reenviaveis());
        Assert.Equal(0, FilaOffline.ContarPendentes());
    }

    [Fact]
    public void Apos_cinco_falhas_o_item_nao_e_reenviado_mas_segue_pendente()
    {
        var item = FilaOffline.Adicionar(new(), "Devolução", "Devolucao");
        for (var i = 0; i < FilaOffline.TentativasMaximas; i++) FilaOffline.MarcarErro(item.Id, "Sem conexão");

        Assert.Empty(FilaOffline.Reenviaveis());
        Assert.Equal(1, FilaOffline.ContarPendentes());
        Assert.Contains("após 5 tentativas", FilaOffline.Carregar()[0].UltimoErro);
        FilaOffline.Remover(item.Id);
        Assert.Empty(FilaOffline.Carregar());
    }
}
