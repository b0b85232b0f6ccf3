/*
 * Shows the location-sharing consent window in one of two modes, chosen once at construction from
 * the consent record stored in ConsentimentoStore. When the terms were not accepted yet, it shows
 * the accept/refuse panel; otherwise it shows a status card and an on/off toggle. Accepting and
 * toggling write a new record, and refusing writes one only in the first mode. After a toggle, the
 * card is redrawn from the same record that was saved.
 */
using System.Windows;
using System.Windows.Media;
using Sentinel.Core.Armazenamento;

namespace Sentinel.UI.Consentimento;

// Aviso de transparencia sobre o compartilhamento de localizacao: mostra de forma
// simples o que o agente faz. O aceite e guardado.
public partial class JanelaConsentimento : Window
{
    /// <summary>
    /// This is set once in the constructor. A refusal made from the toggle mode therefore leaves
    /// the stored record untouched.
    /// </summary>
    private readonly bool _primeiraDecisao;

    public JanelaConsentimento(int intervaloMinutos = 30)
    {
        InitializeComponent();
        var atual = ConsentimentoStore.Ler();
        // Only Aceito picks the mode, so a record that was accepted but is inactive still opens
        // the toggle mode.
        _primeiraDecisao = !atual.Aceito;

        TxtIntervalo.Text = $"cada {intervaloMinutos} minutos";

        if (_primeiraDecisao)
        {
            PainelDecisao.Visibility = Visibility.Visible;
            PainelAlternar.Visibility = Visibility.Collapsed;
            CartaoEstado.Visibility = Visibility.Collapsed;
        }
        else
        {
            PainelDecisao.Visibility = Visibility.Collapsed;
            PainelAlternar.Visibility = Visibility.Visible;
            CartaoEstado.Visibility = Visibility.Visible;
            AtualizarEstado(atual);
        }
    }

    private void AtualizarEstado(Core.Armazenamento.Consentimento consentimento)
    {
        TxtEstado.Text = consentimento.Ativo
            ? "Compartilhamento de localização ATIVO"
            : "Compartilhamento de localização DESATIVADO";

        // The colour name is a resource key, and FindResource throws if no resource with that key
        // exists.
        DotEstado.Fill = (Brush)FindResource(consentimento.Ativo ? "SuccessGreen" : "TextMuted");

        // The pattern binds only a non-null timestamp, which is converted from UTC to local time.
        // Without one, the line is empty.
        TxtAceitoEm.Text = consentimento.AceitoEmUtc is { } quando
            ? $"Termos aceitos em {quando.ToLocalTime():dd/MM/yyyy 'às' HH:mm}."
            : "";

        BtnAlternar.Content = consentimento.Ativo
            ? "Desativar localização"
            : "Ativar localização";
    }

    private void ChkAceite_Alterado(object sender, RoutedEventArgs e)
    {
        // IsChecked is bool?, so both unchecked and indeterminate keep the button disabled.
        BtnAtivar.IsEnabled = ChkAceite.IsChecked == true;
    }

    private void BtnAtivar_Click(object sender, RoutedEventArgs e)
    {
        // Accepting always writes a fresh record with sharing active and the current UTC time,
        // replacing whatever was stored.
        ConsentimentoStore.Salvar(new Core.Armazenamento.Consentimento
        {
            Aceito = true,
            AceitoEmUtc = DateTime.UtcNow,
            Ativo = true
        });

        Close();
    }

    private void BtnRecusar_Click(object sender, RoutedEventArgs e)
    {
        // Recusar mantem o consentimento desligado (estado padrao).
        if (_primeiraDecisao)
        {
            ConsentimentoStore.Salvar(new Core.Armazenamento.Consentimento
            {
                Aceito = false,
                Ativo = false
            });
        }

        Close();
    }

    private void BtnAlternar_Click(object sender, RoutedEventArgs e)
    {
        // The store is re-read rather than reusing the constructor's record, so the flip applies
        // to the latest saved state. For example, Ativo true is saved as false before the card is
        // redrawn.
        var consentimento = ConsentimentoStore.Ler();
        consentimento.Ativo = !consentimento.Ativo;
        ConsentimentoStore.Salvar(consentimento);
        AtualizarEstado(consentimento);

        if (!consentimento.Ativo)
        {
            // Only turning sharing off calls LocalizacaoStore.Limpar; turning it on saves the
            // record and redraws the card.
            LocalizacaoStore.Limpar();
        }
    }

    private void BtnFechar_Click(object sender, RoutedEventArgs e) => Close();
}
