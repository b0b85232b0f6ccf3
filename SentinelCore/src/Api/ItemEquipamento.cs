namespace Sentinel.Core.Api;

// Item da listagem de equipamentos do agente (/public/equipamentos/
// pendentes-inventario e /sem-termo): equipamentos onde o agente
// ainda pode agir (enviar o patrimônio / assinar o termo).
public sealed record ItemEquipamento(
    int EquipamentoId,
    string Patrimonio,
    string NomeEquipamento,
    string TipoEquipamento,
    int? ColaboradorId,
    string? NomeColaborador,
    string? EmailColaborador,
    // Só para pendente-termo: o termo (Termo de Entrega) que o AD já
    // emitiu e está aguardando assinatura. Null em equipamento novo.
    int? TermoId = null);
