namespace Sentinel.Core.Ativacao;

/// <summary>Uma linha do histórico local de ativações.</summary>
public sealed record LinhaAtivacao(
    DateTime QuandoUtc,
    string Evento,
    string ChaveMascarada,
    string Hostname,
    string Serial,
    string? Patrimonio,
    string Resultado,
    string? Mensagem,
    string Origem);
