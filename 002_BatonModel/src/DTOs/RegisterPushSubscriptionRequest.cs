/*
 * Request holding a logon id and subscription id, both required at creation.
 */
namespace Baton.Model.DTOs;

public class RegisterPushSubscriptionRequest
{
    public required string LogonId { get; set; }
    public required string SubscriptionId { get; set; }
}
