namespace Sentinel.UI.Shell;

/// <summary>
/// Página que recarrega o próprio conteúdo quando volta a ser exibida,
/// para refletir mudanças feitas em diálogos (ex.: cadastros).
/// </summary>
public interface IPaginaAtualizavel
{
    /// <summary>
    /// Called when the page becomes visible again, to reload its content.
    /// </summary>
    Task AtualizarAsync();
}
