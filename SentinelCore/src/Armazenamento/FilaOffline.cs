using System.Text.Json;

namespace Sentinel.Core.Armazenamento;

/// <summary>
/// Fila de trabalho genérica, compartilhada entre o processo UI e o serviço.
/// Tipos: "Termo" — payload do termo de entrega em PDF,
/// "Backup" — payload do backup do painel,
/// "NotaAutorizacao" — payload já pronto para postar no endpoint do agente,
/// "UploadPdf" — payload do documento operacional.
/// </summary>
public sealed class ItemFila
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public DateTime CriadoEmUtc { get; set; } = DateTime.UtcNow;

    /// <summary>"Termo", "Backup", "NotaAutorizacao" ou "UploadPdf" — o worker e a UI usam isso para decidir como tratar o item.</summary>
    public string Tipo { get; set; } = "Termo";

    /// <summary>
    /// Conteúdo do item. Termo: document_number/document_type/nome_arquivo, metadados
    /// (equipment_id, equipment_asset_tag, client_id, client_name, term_type, signed_at,
    /// file_size + "file_name" = caminho absoluto do PDF). Backup: file_name/file_size = caminho/tamanho
    /// do ZIP na fila (apagado após envio com sucesso). NotaAutorizacao: endpoint + body prontos
    /// ({equipment_id, note, cargo, reason, authorized_at, signed_by}) + resumo_acao/motivo/observacao/autorizado_por
    /// para a auditoria no servidor. UploadPdf: arquivo_pdf/nome_arquivo/tipo_documento/referencia/
    /// descricao + resumo_acao/motivo/observacao/autorizado_por (mesmo padrão da auditoria).
    /// </summary>
    public Dictionary<string, object?> Payload { get; set; } = new();

    /// <summary>Texto exibido na janela de pendências e na notificação de reconexão.</summary>
    public string ResumoExibicao { get; set; } = "";

    /// <summary>"Pendente", "Enviado" ou "Erro"</summary>
    public string Status { get; set; } = "Pendente";

    public string? UltimoErro { get; set; }

    public int Tentativas { get; set; }
}

public static class FilaOffline
{
    private const string Arquivo = "fila_patrimonio.json";

    /// <summary>Após este número de tentativas o item fica em "Erro" e não é reenviado automaticamente.</summary>
    public const int TentativasMaximas = 5;

    /// <summary>
    /// The lock only serializes threads in this process; the UI and the service each have their own
    /// instance.
    /// </summary>
    private static readonly object Trava = new();

    private static readonly JsonSerializerOptions Opcoes = new() { WriteIndented = true };

    /// <summary>
    /// Returns a snapshot: changes to the returned items are only saved through MarcarEnviado,
    /// MarcarErro or Remover.
    /// </summary>
    public static List<ItemFila> Carregar()
    {
        lock (Trava)
        {
            return ArquivoJson.Ler<List<ItemFila>>(Arquivo, () => new List<ItemFila>());
        }
    }

    private static void Salvar(List<ItemFila> itens)
    {
        lock (Trava)
        {
            ArquivoJson.Salvar(Arquivo, itens);
        }
    }

    public static ItemFila Adicionar(Dictionary<string, object?> payload, string resumoExibicao, string tipo = "Termo")
    {
        lock (Trava)
        {
            // Reads again inside the lock, not through Carregar, so the read and the write stay in
            // one critical section.
            var itens = ArquivoJson.Ler<List<ItemFila>>(Arquivo, () => new List<ItemFila>());
            var item = new ItemFila
            {
                Payload = payload,
                ResumoExibicao = resumoExibicao,
                Tipo = tipo
            };
            itens.Add(item);
            ArquivoJson.Salvar(Arquivo, itens);

            return item;
        }
    }

    public static void MarcarEnviado(string id)
    {
        AtualizarItem(id, item =>
        {
            item.Status = "Enviado";
            item.UltimoErro = null;
        });
    }

    /// <summary>
    /// Every failure counts one attempt; at 5 the item drops out of Reenviaveis but still counts in
    /// ContarPendentes.
    /// </summary>
    public static void MarcarErro(string id, string mensagem)
    {
        AtualizarItem(id, item =>
        {
            item.Tentativas++;
            item.Status = "Erro";
            item.UltimoErro = item.Tentativas >= TentativasMaximas
                ? $"{mensagem} (após {item.Tentativas} tentativas - corrija e reenvie manualmente)"
                : mensagem;
        });
    }

    public static void Remover(string id)
    {
        lock (Trava)
        {
            var itens = ArquivoJson.Ler<List<ItemFila>>(Arquivo, () => new List<ItemFila>());
            itens.RemoveAll(i => i.Id == id);
            ArquivoJson.Salvar(Arquivo, itens);
        }
    }

    /// <summary>
    /// Filters on the count as well as the status, so items already at the limit are not sent again
    /// automatically.
    /// </summary>
    public static List<ItemFila> Reenviaveis()
    {
        return Carregar()
            .Where(i => (i.Status is "Pendente" or "Erro") && i.Tentativas < TentativasMaximas)
            .ToList();
    }

    public static int ContarPendentes()
    {
        return Carregar().Count(i => i.Status is "Pendente" or "Erro");
    }

    /// <summary>
    /// Throws if the key is missing or the value cannot be converted; callers must send only
    /// payloads that have equipment_id.
    /// </summary>
    public static int LerEquipmentId(Dictionary<string, object?> payload)
    {
        // depois de round-trip pelo JSON os valores viram JsonElement
        var bruto = payload["equipment_id"];
        return bruto switch
        {
            JsonElement el => el.GetInt32(),
            int inteiro => inteiro,
            _ => Convert.ToInt32(bruto)
        };
    }

    /// <summary>
    /// A missing id (already removed or from another file) is silently ignored.
    /// </summary>
    private static void AtualizarItem(string id, Action<ItemFila> alteracao)
    {
        lock (Trava)
        {
            var itens = ArquivoJson.Ler<List<ItemFila>>(Arquivo, () => new List<ItemFila>());
            var item = itens.FirstOrDefault(i => i.Id == id);
            if (item is null)
            {
                return;
            }

            alteracao(item);
            ArquivoJson.Salvar(Arquivo, itens);
        }
    }
}
