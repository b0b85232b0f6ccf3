namespace Sentinel.Core.Api;

/// <summary>
/// Identidade básica de uma máquina (hostname + serial) — o suficiente para montar
/// <c>machine_name</c>/<c>serial</c> nas rotas de API e no cabeçalho
/// <c>X-Sentinel-Machine-Name</c>.
/// </summary>
public interface IIdentidadeMaquina
{
    /// <summary>Nome da máquina na rede (igual ao coletor de identidade).</summary>
    string Hostname { get; }

    /// <summary>Serial da máquina.</summary>
    string Serial { get; }
}
