// Stand-in for the agent's web portal (Sentinel:BaseUrl and Sentinel:AuthBaseUrl), for local runs only.
// It answers the routes the agent calls with the shapes the agent reads, checks the X-Machine-*
// signature the way MachineSigner makes it (lower-case hex HMAC-SHA256 of "hostname|serial|timestamp",
// keyed with the machine key it handed out at activation), keeps what it receives in memory, and
// serves only what a caller put in first. Nothing is stored on disk.
//
//   POST /standin/{list}   appends a JSON object (or each object of an array) to a list
//   GET  /standin/{list}   lists it;  GET /standin  names the lists and their sizes
//
// Lists a caller fills:
//   product-keys {key, state: "approved" | "awaiting" | "refused", patrimony?}  (the last entry of a key wins)
//   actions      {action_type, payload}  (id given here; pending until acked)
//   patrimonies  {patrimony}  (handed out by auto-register and next-patrimony)
//   users        {username, password, email?, code?}  (code = second factor of /api/login)
//   equipment    {id, patrimony, name, type, status?}
//   returnable   {equipment_id, patrimony, equipment_name, equipment_type, employee_id, employee_name, employee_email, term_id}
//   locations    {codigo, nome, ativo?, exige_descricao?}
//   qr           {codigo, url, png_base64, patrimony?}
//   update       {version, package_base64, sha256?, notes?, signature?}  (sha256 of the package computed here unless given)
// Lists it fills (each entry {received_at, hostname, id?, body}):
//   activations, telemetry, machines, metrics, events, acks, update-progress, auto-register,
//   admin-logins, terms (refused with 422 without patrimony, employee.name or employee.email), returns, checkouts, keys.
//
// It also stands in for the licence server's verify route, which always refuses (403).
//
// Start: dotnet run --project stubs/PortalStandIn -- --urls http://127.0.0.1:5080
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();

var listas = new ConcurrentDictionary<string, List<JsonObject>>();
var chavesMaquina = new ConcurrentDictionary<string, string>();      // "hostname|serial" -> machine key
var patrimonioPorSerial = new ConcurrentDictionary<string, string>();
var segundoFator = new ConcurrentDictionary<string, string>();      // pendingId -> username
var tokens = new ConcurrentDictionary<string, string>();            // browser-login token -> username

List<JsonObject> Lista(string nome) => listas.GetOrAdd(nome, _ => []);
JsonObject[] Itens(string nome) { var l = Lista(nome); lock (l) return [.. l]; }
void Guardar(string nome, JsonObject item) { var l = Lista(nome); lock (l) { if (nome == "actions") item["id"] = l.Count + 1; l.Add(item); } }
string? Texto(JsonNode? o, string campo) => o?[campo]?.ToString();
string Normalizar(string? chave) => string.Concat((chave ?? "").Where(char.IsLetterOrDigit)).ToUpperInvariant();
IResult Erro(int status, string mensagem) => Results.Json(new { message = mensagem }, statusCode: status);
IResult Dados(object? dados) => Results.Json(new { data = dados });
IResult Recebido(string lista, HttpRequest r, JsonNode? corpo, long? id = null)
{
    Guardar(lista, new JsonObject
    {
        ["received_at"] = DateTime.UtcNow, ["hostname"] = r.Headers["X-Machine-Hostname"].ToString(), ["id"] = id, ["body"] = corpo,
    });
    return Results.Json(new { message = "Recebido." });
}
JsonObject? Usuario(string? nome, string? senha) =>
    Itens("users").LastOrDefault(u => Texto(u, "username") == nome && Texto(u, "password") == senha);
string? PatrimonioLivre() =>
    Itens("patrimonies").Select(p => Texto(p, "patrimony")).FirstOrDefault(p => p != null && !patrimonioPorSerial.Values.Contains(p));

// The caller's side.
app.MapGet("/standin", () => listas.ToDictionary(l => l.Key, l => Itens(l.Key).Length));
app.MapGet("/standin/{lista}", (string lista) => Itens(lista));
app.MapPost("/standin/{lista}", (string lista, JsonNode corpo) =>
{
    foreach (var item in (corpo is JsonArray a ? a.ToArray() : [corpo]).OfType<JsonObject>().Select(i => i.DeepClone().AsObject()))
    {
        if (lista == "update" && item["sha256"] is null)
            item["sha256"] = Convert.ToHexStringLower(SHA256.HashData(Convert.FromBase64String(Texto(item, "package_base64") ?? "")));
        Guardar(lista, item);
    }
    return Itens(lista);
});

// Unsigned routes.
app.MapGet("/health", () => Results.Json(new { status = "ok" }));
// Stand-in for the licence server's verify route (SentinelLicenseApiClient): it always refuses.
app.MapPost("/api/v1/sentinel/license/verify", () => Erro(403, "Licença recusada."));
app.MapPost("/api/agent/activate", (JsonObject corpo, HttpRequest r) =>
{
    Recebido("activations", r, corpo);
    var chave = Itens("product-keys").LastOrDefault(k => Normalizar(Texto(k, "key")) == Normalizar(Texto(corpo, "product_key")));
    switch (Texto(chave, "state"))
    {
        case "approved":
            var chaveMaquina = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
            var serial = Texto(corpo, "serial") ?? "";
            chavesMaquina[$"{Texto(corpo, "hostname")}|{serial}"] = chaveMaquina;
            if (Texto(chave, "patrimony") is { } patrimonio) patrimonioPorSerial[serial] = patrimonio;
            return Dados(new { machine_key = chaveMaquina, patrimony = patrimonioPorSerial.GetValueOrDefault(serial) });
        case "awaiting":
            return Erro(202, "Máquina registrada - aguardando liberação no site.");
        default:
            return Erro(403, chave is null ? "Chave de ativação desconhecida." : "Chave de ativação recusada.");
    }
});
app.MapPost("/api/login", (JsonObject corpo) =>
{
    if (Usuario(Texto(corpo, "username"), Texto(corpo, "password")) is not { } u) return Erro(401, "Usuário ou senha inválidos.");
    if (Texto(u, "code") is null) return Results.Json(new { username = Texto(u, "username") });
    var pendente = Guid.NewGuid().ToString("N");
    segundoFator[pendente] = Texto(u, "username")!;
    return Results.Json(new { pendingId = pendente, email = Texto(u, "email") }, statusCode: 202);
});
app.MapPost("/api/login/2fa", (JsonObject corpo) =>
    segundoFator.TryRemove(Texto(corpo, "pendingId") ?? "", out var nome)
    && Itens("users").Any(u => Texto(u, "username") == nome && Texto(u, "code") == Texto(corpo, "code"))
        ? Results.Json(new { username = nome })
        : Erro(401, "Código inválido."));
app.MapGet("/agent/login", (string redirect_uri, string state, string? machine) => Results.Content($"""
    <form method="post"><h3>Sentinel - {System.Net.WebUtility.HtmlEncode(machine)}</h3>
    <input type="hidden" name="redirect_uri" value="{System.Net.WebUtility.HtmlEncode(redirect_uri)}">
    <input type="hidden" name="state" value="{System.Net.WebUtility.HtmlEncode(state)}">
    <input name="username" placeholder="usuário"> <input name="password" type="password" placeholder="senha"> <button>Entrar</button></form>
    """, "text/html"));
app.MapPost("/agent/login", (HttpRequest r) =>
{
    var f = r.Form;
    var destino = $"{f["redirect_uri"]}?state={Uri.EscapeDataString(f["state"].ToString())}";
    if (Usuario(f["username"], f["password"]) is null) return Results.Redirect(destino + "&error=" + Uri.EscapeDataString("Usuário ou senha inválidos."));
    var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
    tokens[token] = f["username"].ToString();
    return Results.Redirect($"{destino}&token={token}&username={Uri.EscapeDataString(f["username"].ToString())}");
});
app.MapPost("/api/agent/keys", (HttpRequest r, JsonObject corpo) =>
    tokens.ContainsKey(r.Headers.Authorization.ToString().Replace("Bearer ", "")) ? Recebido("keys", r, corpo) : Erro(401, "Sessão do site inválida."));

// Signed routes: the key handed out at activation must sign hostname|serial|timestamp (5 min window).
var assinado = app.MapGroup("").AddEndpointFilter(async (contexto, proximo) =>
{
    var h = contexto.HttpContext.Request.Headers;
    var (host, serial, hash) = (h["X-Machine-Hostname"].ToString(), h["X-Machine-Serial"].ToString(), h["X-Machine-Hash"].ToString());
    if (!chavesMaquina.TryGetValue($"{host}|{serial}", out var chave)) return Erro(401, "Máquina não ativada.");
    if (!long.TryParse(h["X-Machine-Timestamp"], out var ts) || Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - ts) > 300)
        return Erro(401, "Assinatura fora do prazo.");
    var esperado = Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(chave), Encoding.UTF8.GetBytes($"{host}|{serial}|{ts}")));
    return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(esperado), Encoding.ASCII.GetBytes(hash))
        ? await proximo(contexto)
        : Erro(401, "Assinatura inválida.");
});
foreach (var (rota, lista) in new[]
{
    ("/api/telemetry", "telemetry"), ("/api/machines", "machines"), ("/api/metrics", "metrics"), ("/api/events/batch", "events"),
    ("/api/agent/update-progress", "update-progress"), ("/api/devolucoes", "returns"),
})
{
    assinado.MapPost(rota, (HttpRequest r, JsonNode corpo) => Recebido(lista, r, corpo));
}
// The term the panel builds names the machine's patrimony and the employee who receives it.
assinado.MapPost("/api/termos", (HttpRequest r, JsonObject corpo) =>
    new[] { Texto(corpo, "patrimony"), Texto(corpo["employee"], "name"), Texto(corpo["employee"], "email") }.Any(string.IsNullOrWhiteSpace)
        ? Erro(422, "Termo sem patrimônio, nome ou e-mail do colaborador.")
        : Recebido("terms", r, corpo));
assinado.MapPost("/api/equipment/{id:long}/checkout", (long id, HttpRequest r, JsonNode corpo) => Recebido("checkouts", r, corpo, id));
assinado.MapPost("/api/machines/pending-actions/{id:long}/ack", (long id, HttpRequest r, JsonNode corpo) => Recebido("acks", r, corpo, id));
assinado.MapGet("/api/machines/pending-actions", () =>
    Dados(Itens("actions").Where(a => !Itens("acks").Any(k => Texto(k, "id") == Texto(a, "id")))));
assinado.MapGet("/api/agent/latest-version", () => Itens("update").LastOrDefault() is { } u
    ? Dados(new { version = Texto(u, "version"), sha256 = Texto(u, "sha256"), notes = Texto(u, "notes"), signature = Texto(u, "signature") })
    : Erro(404, "Nenhuma versão publicada."));
assinado.MapGet("/api/agent/download", () => Itens("update").LastOrDefault() is { } u
    ? Results.Bytes(Convert.FromBase64String(Texto(u, "package_base64") ?? ""), "application/zip", enableRangeProcessing: true)
    : Erro(404, "Nenhuma versão publicada."));
assinado.MapPost("/api/equipment/auto-register", (HttpRequest r, JsonObject corpo) =>
{
    Recebido("auto-register", r, corpo);
    var serial = Texto(corpo, "serial") ?? "";
    if (!patrimonioPorSerial.ContainsKey(serial) && PatrimonioLivre() is { } livre) patrimonioPorSerial[serial] = livre;
    return patrimonioPorSerial.TryGetValue(serial, out var patrimonio)
        ? Dados(new { patrimony = patrimonio })
        : Erro(409, "Nenhum patrimônio livre para cadastrar a máquina.");
});
assinado.MapGet("/api/equipment/next-patrimony", (HttpRequest r, string? serial) =>
    patrimonioPorSerial.TryGetValue(serial ?? r.Headers["X-Machine-Serial"].ToString(), out var patrimonio)
        ? Dados(new { patrimony = patrimonio, hostname = r.Headers["X-Machine-Hostname"].ToString(), already_registered = true })
        : PatrimonioLivre() is { } livre
            ? Dados(new { patrimony = livre, hostname = (string?)null, already_registered = false })
            : Erro(404, "Nenhum patrimônio livre."));
assinado.MapPost("/api/agent/admin-login", (HttpRequest r, JsonObject corpo) =>
{
    Recebido("admin-logins", r, new JsonObject { ["username"] = Texto(corpo, "username"), ["machine"] = Texto(corpo, "machine") });
    return Usuario(Texto(corpo, "username"), Texto(corpo, "password")) is { } u
        ? Dados(new { username = Texto(u, "username") })
        : Erro(401, "Usuário ou senha inválidos.");
});
assinado.MapGet("/api/agent/qr", () => Itens("qr").LastOrDefault() is { } qr ? Dados(qr) : Erro(404, "QR desta máquina não cadastrado."));
assinado.MapGet("/api/equipment/search-devolucao", (string? q) => Dados(Itens("returnable").Where(i =>
    string.IsNullOrWhiteSpace(q) || i.Any(c => c.Value?.ToString().Contains(q, StringComparison.OrdinalIgnoreCase) == true))));
assinado.MapGet("/api/equipment", (string? status, int? limit) => Dados(Itens("equipment")
    .Where(i => status is null || Texto(i, "status") is null || Texto(i, "status") == status).Take(limit ?? int.MaxValue)));
assinado.MapGet("/api/locais-alocacao", () => Dados(Itens("locations")));

app.Run();
