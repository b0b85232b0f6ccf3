/*
 * Wraps equipment and peripheral records from the API in view objects for display; Descricao is
 * computed once in the constructor and does not follow later changes to the wrapped record.
 */
using System.Windows;
using Sentinel.Core.Api;

namespace Sentinel.UI.Servicos;

/// <summary>
/// Item para exibição no ListBox.
/// Formato: "ABC-001 - Notebook Dell Latitude (Notebook) - com Fulano"
/// </summary>
public sealed class ItemEquipamentoView
{
    public Sentinel.Core.Api.ItemEquipamento Item { get; }
    public string Descricao { get; }

    public ItemEquipamentoView(Sentinel.Core.Api.ItemEquipamento item)
    {
        Item = item;
        // Only ColaboradorId decides the suffix; when it has a value, NomeColaborador is appended
        // as given, even if it is empty.
        var colab = item.ColaboradorId.HasValue
            ? "com " + item.NomeColaborador
            : "sem colaborador vinculado";
        Descricao = $"{item.Patrimonio} - {item.NomeEquipamento} ({item.TipoEquipamento}) - {colab}";
    }
}

public sealed class ItemPerifericoView
{
    public Sentinel.Core.Api.ItemPeriferico Item { get; }
    public string Descricao { get; }

    public ItemPerifericoView(Sentinel.Core.Api.ItemPeriferico item)
    {
        Item = item;
        Descricao = $"{item.Patrimonio} - {item.Tipo}: {item.Nome}";
    }
}
