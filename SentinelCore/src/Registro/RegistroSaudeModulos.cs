using System.Collections.Concurrent;

namespace Sentinel.Core.Registro;

/// <summary>
/// Saúde de um módulo de coleta — instantâneo imutável exposto ao painel de diagnóstico. Um módulo
/// que falha entrega o que tem e o restante vai vazio no payload; sem este registro o operador não
/// vê que perdeu a seção "segurança" ou "eventos" naquela máquina.
/// </summary>
public sealed record SaudeModulo(
    string Nome,
    DateTime? UltimoSucessoUtc,
    DateTime? UltimaFalhaUtc,
    string? UltimoErro,
    int FalhasConsecutivas,
    long TotalExecucoes);

/// <summary>
/// Quadro de saúde dos módulos de coleta, compartilhado por processo.
/// </summary>
public sealed class RegistroSaudeModulos
{
    private readonly ConcurrentDictionary<string, SaudeModulo> _modulos = new();

    public void RegistrarSucesso(string nome)
    {
        // The update delegate can run more than once under contention, so it must stay free of
        // side effects besides building the new record.
        _modulos.AddOrUpdate(
            nome,
            _ => new SaudeModulo(nome, DateTime.UtcNow, null, null, 0, 1),
            (_, atual) => atual with
            {
                UltimoSucessoUtc = DateTime.UtcNow,
                UltimoErro = null,
                FalhasConsecutivas = 0,
                TotalExecucoes = atual.TotalExecucoes + 1,
            });
    }

    public void RegistrarFalha(string nome, string erro)
    {
        _modulos.AddOrUpdate(
            nome,
            _ => new SaudeModulo(nome, null, DateTime.UtcNow, erro, 1, 1),
            (_, atual) => atual with
            {
                UltimaFalhaUtc = DateTime.UtcNow,
                UltimoErro = erro,
                FalhasConsecutivas = atual.FalhasConsecutivas + 1,
                TotalExecucoes = atual.TotalExecucoes + 1,
            });
    }

    /// <summary>
    /// Módulo que nunca executou nesta sessão — e portanto não tem evidência de saúde. Permite ao
    /// diagnóstico distinguir "nunca rodou" de "rodou e falhou".
    /// </summary>
    public void RegistrarDormente(string nome)
    {
        // TryAdd never overwrites, so marking a module dormant after it has already run leaves its
        // real state in place.
        _modulos.TryAdd(nome, new SaudeModulo(nome, null, null, null, 0, 0));
    }

    /// <summary>Visão imutável, ordenada pelo nome do módulo.</summary>
    public IReadOnlyList<SaudeModulo> Instantaneo() =>
        _modulos.Values.OrderBy(m => m.Nome, StringComparer.Ordinal).ToList();
}
