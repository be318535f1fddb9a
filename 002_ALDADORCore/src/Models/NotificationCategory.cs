/*
 * Classifies notifications; Families is 0, which is the value of an unset field.
 */
namespace ALDADOR.Core.Models
{
    public enum NotificationCategory
    {
        Families,
        Billing,
        Update,
        Announcement,
        System,
        Success,
        Plan,
        Financial
    }
}
