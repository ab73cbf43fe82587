/*
 * Request holding a logon id and device id, both required at creation.
 */
namespace Baton.Model.DTOs;

public class DeviceUuidCheckRequest
{
    public required string LogonId { get; set; }
    public required string DeviceId { get; set; }
}
