/*
 * French user-facing texts and two small records for first-run setup. Fixed messages name the
 * overall steps, and ForHardwareStage turns a hardware check-up stage into its own line of text.
 * FirstRunProgress carries a step's stage, percentage, message and completion. FirstRunIssue
 * carries a message with its source and severity.
 */
namespace Sentinel.Core.Hardware.FirstRun;

public static class FirstRunMessages
{
    public const string Initializing = "Initialisation de Sentinel...";
    public const string CheckingExistingState = "Vérification de la configuration existante...";
    public const string QuickHardwareCheck = "Vérification rapide du matériel...";
    public const string SavingHardwareProfile = "Sauvegarde de la configuration matérielle...";
    public const string AnalyzingCompatibility = "Analyse de la compatibilité...";
    public const string CreatingProfiles = "Création des profils Sentinel...";
    public const string Finalizing = "Finalisation...";
    public const string Completed = "Configuration Sentinel terminée.";
    public const string Cancelled = "Check-up matériel interrompu.";
    public const string Failed = "Le check-up Sentinel a échoué.";

    /// <summary>
    /// Any stage value not listed, including an integer cast to the enum outside its named members,
    /// falls through to the generic "Check-up matériel..." text instead of throwing.
    /// </summary>
    public static string ForHardwareStage(Checkup.HardwareCheckupStage stage) => stage switch
    {
        Checkup.HardwareCheckupStage.Initializing => "Préparation du check-up matériel...",
        Checkup.HardwareCheckupStage.Windows => "Vérification de Windows...",
        Checkup.HardwareCheckupStage.Cpu => "Vérification du processeur...",
        Checkup.HardwareCheckupStage.Gpu => "Analyse de la carte graphique...",
        Checkup.HardwareCheckupStage.Memory => "Vérification de la mémoire...",
        Checkup.HardwareCheckupStage.Motherboard => "Analyse de la carte mère...",
        Checkup.HardwareCheckupStage.Storage => "Détection des disques...",
        Checkup.HardwareCheckupStage.Sensors => "Lecture des capteurs...",
        Checkup.HardwareCheckupStage.Cooling => "Analyse du refroidissement...",
        Checkup.HardwareCheckupStage.Power => "Vérification des fonctions d'alimentation...",
        Checkup.HardwareCheckupStage.PerformanceCapabilities => "Analyse des capacités de performance...",
        Checkup.HardwareCheckupStage.Finalizing => "Finalisation du check-up matériel...",
        _ => "Check-up matériel..."
    };
}

/// <summary>
/// Completion is carried by IsCompleted as its own flag, not derived here from Percent or Stage.
/// </summary>
public sealed record FirstRunProgress(
    FirstRunState Stage, int Percent, string Message, bool IsCompleted);

public sealed record FirstRunIssue(
    FirstRunIssueSeverity Severity, string Source, string Message);
