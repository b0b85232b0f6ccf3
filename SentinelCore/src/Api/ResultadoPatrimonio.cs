namespace Sentinel.Core.Api;

// Dados do equipamento pelo patrimônio — pra conferência visual do
// token. `HostnameRegistrado` é o hostname que o AD tem cadastrado.
public sealed record ResultadoPatrimonio(
    bool Sucesso,
    string? Patrimonio = null,
    string? HostnameRegistrado = null,
    bool JaRegistrado = false);
