/*
 * Reports a login result with logon id, device limit, device info, activation and
 * first-password-change flags, and a message.
 */
namespace Baton.Model.DTOs;

public class LoginResponse
{
    public bool Success { get; set; }
    public string LogonId { get; set; }
    public int MaxDevices { get; set; }
    public string DeviceInfo { get; set; }
    public bool Activate { get; set; }
    public bool FirstChangePassword { get; set; }
    public string Message { get; set; }
}
