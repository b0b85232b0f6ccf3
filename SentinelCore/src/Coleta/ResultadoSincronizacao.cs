namespace Sentinel.Core.Coleta;

/// <summary>
/// Resultado da coleta em leitura inicial somado ao envio imediato da telemetria.
/// </summary>
public sealed record ResultadoSincronizacao(bool Sucesso, string Mensagem, TimeSpan Duracao);
