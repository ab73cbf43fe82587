/*
 * Names four notification states: Pending, Sending, Sent and Failed.
 */
namespace Baton.Model;

public enum NotificationStatus
{
    Pending,
    Sending,
    Sent,
    Failed
}
