namespace Sentinel.Core.Api;

// Item do catálogo de periféricos (/public/inventario/perifericos),
// pro dropdown do inventário do helper.
public sealed record ItemPeriferico(
    int Id,
    string? Patrimonio,
    string Nome,
    string Tipo);
