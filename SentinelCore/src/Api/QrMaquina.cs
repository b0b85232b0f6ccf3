namespace Sentinel.Core.Api;

// Resposta de /public/inventario/equipamento/qr-code: código único
// do inventário + URL que ele representa + o QR em PNG base64.
public sealed record QrMaquina(
    string Codigo,
    string? Url,
    string? Patrimonio,
    string? PngBase64);
