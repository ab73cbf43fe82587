/*
 * Carries the logon id and password submitted for login.
 */
namespace Baton.Model.DTOs;

public class LoginRequest
{
    public string LogonId { get; set; }
    public string Password { get; set; }
}
