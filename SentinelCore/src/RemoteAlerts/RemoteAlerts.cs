/*
 * Data records for remote alerts: RemoteAlertFile holds settings, delivery history and a queue of
 * outbox items, RemoteAlertState is a flat summary of those settings, and
 * RemoteAlertConfigureRequest carries optional changes.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Sentinel.Core.RemoteAlerts;

/// <summary>
/// Each queued message carries its own attempt count and next attempt time.
/// </summary>
public sealed record RemoteAlertOutboxItem(
    RemoteAlertMessage Message,
    DateTime CreatedUtc,
    int Attempts,
    DateTime NextAttemptUtc);

public sealed record RemoteAlertFile
{
    public int Version { get; init; } = 1;
    public bool Enabled { get; init; }
    public string ProtectedWebhook { get; init; } = string.Empty;
    public string WebhookHint { get; init; } = string.Empty;
    public bool NotifyShutdowns { get; init; } = true;
    public bool NotifyAlerts { get; init; } = true;
    public string Language { get; init; } = "fr";
    /// <summary>
    /// This default is taken when the record is created, so instances built at different moments
    /// get different baselines.
    /// </summary>
    public DateTime BaselineUtc { get; init; } = DateTime.UtcNow;
    public List<string> AnnouncedStops { get; init; } = new();
    public DateTime? LastAttemptUtc { get; init; }
    public DateTime? LastSuccessUtc { get; init; }
    public string? LastError { get; init; }
    public List<RemoteAlertOutboxItem> Outbox { get; init; } = new();
}

public sealed record RemoteAlertState(
    bool ProAllowed,
    bool Enabled,
    bool HasWebhook,
    string WebhookHint,
    bool NotifyShutdowns,
    bool NotifyAlerts,
    int Pending,
    DateTime? LastAttemptUtc,
    DateTime? LastSuccessUtc,
    string? LastError);

/// <summary>
/// Every member is nullable, so null can mark a setting the request leaves out.
/// </summary>
public sealed record RemoteAlertConfigureRequest(
    bool? Enabled,
    string? Webhook,
    bool? NotifyShutdowns,
    bool? NotifyAlerts,
    string? Language);
