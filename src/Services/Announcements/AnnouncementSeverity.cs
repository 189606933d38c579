/*
 * Declares the severity levels an announcement can carry, from informational to critical.
 */
namespace ZalreBex.Desktop.Services.Announcements;

public enum AnnouncementSeverity
{
    Info,
    Warning,
    Critical,
}
