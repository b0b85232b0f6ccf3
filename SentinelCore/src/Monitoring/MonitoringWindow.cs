/*
 * Lists monitoring time spans whose values are their lengths in seconds, for example OneHour = 60
 * × 60 = 3600; no member is zero, so the enum's default value has no name.
 */
namespace Sentinel.Core.Monitoring;

public enum MonitoringWindow
{
    OneMinute = 60,
    FiveMinutes = 300,
    ThirtyMinutes = 1800,
    OneHour = 3600,
    SixHours = 21600,
    OneDay = 86400,
    SevenDays = 604800,
    ThirtyDays = 2592000
}
