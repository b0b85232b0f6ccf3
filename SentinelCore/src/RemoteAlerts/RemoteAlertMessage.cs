namespace Sentinel.Core.RemoteAlerts;

/// <summary>One message waiting in the outbox for the remote webhook.</summary>
public sealed record RemoteAlertMessage(string Kind, string Title, string Body);
