/*
 * How serious a notice of ErrorNotificationService is.
 */
namespace CalsaVel.Lordedor.Ai.TextBasedEditing.Services
{
    public enum NotificationSeverity
    {
        Info,
        Warning,
        Error
    }
}
