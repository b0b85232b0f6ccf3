namespace Sentinel.Core.Modelos;

/// <summary>
/// Qual provider de localização, entre os três da ordem de prioridade, produziu a leitura
/// que o ciclo mandou no campo <c>fonte</c> do payload unificado.
/// </summary>
public enum FonteLocalizacao
{
    /// <summary>
    /// Order follows provider priority: 1, 2, 3.
    /// </summary>
    Windows,
    Ip,
    Cache,
}
