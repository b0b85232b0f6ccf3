namespace Sentinel.Core.Api;

// Local de alocação no dropdown do inventário do helper.
//
// `Codigo` é a CHAVE estável do local; `Nome` é o rótulo exibido.
// O local `outros` exige descrição.
public sealed record LocalAlocacao(
    string Codigo,
    string Nome,
    bool ExigeDescricao);

public static class LocaisAlocacaoPadrao
{
    /// <summary>
    /// Shared by the default list and ComOutros so both use the same key.
    /// </summary>
    public const string CodigoOutros = "outros";

    // Garante a opção "Outros": se nenhum item exige descrição, ela é
    // anexada ao fim da lista.
    public static IReadOnlyList<LocalAlocacao> ComOutros(
        IReadOnlyList<LocalAlocacao> itens)
        => itens.Any(i => i.ExigeDescricao)
            ? itens
            : [.. itens, new LocalAlocacao(CodigoOutros, "Outros", true)];

    // Lista padrão de locais, pra o dropdown nunca ficar vazio.
    public static IReadOnlyList<LocalAlocacao> Lista { get; } = new[]
    {
        new LocalAlocacao("escritorio-gavea",     "Escritório Gávea",       false),
        new LocalAlocacao("caju-base-1",          "Caju Base 1",           false),
        new LocalAlocacao("caju-base-2",          "Caju Base 2",           false),
        new LocalAlocacao("clip",                 "Clip",                  false),
        new LocalAlocacao("p35-navio",            "P35 Navio",             false),
        new LocalAlocacao("consultoria-externa",  "Consultoria de outras empresas", false),
        new LocalAlocacao("vitoria-es",           "Vitória ES",            false),
        new LocalAlocacao("niteroi-rj",           "Niterói RJ",            false),
        new LocalAlocacao("angra-dos-reis",       "Angra dos Reis",        false),
        new LocalAlocacao(CodigoOutros,           "Outros",                true),
    };
}
