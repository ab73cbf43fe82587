namespace Baton.Model.Bundles;

/// <summary>
/// One person of the deployed organisation chart. UserId is the UsrId and a suffix joined by '_'.
/// </summary>
public class UserModel
{
    public string UserId { get; set; } = string.Empty;
    public string? UserName { get; set; }
    public string? Dept { get; set; }
    public string? Team { get; set; }
    public string? Position { get; set; }
    public string? Grade { get; set; }
    public string? Office { get; set; }
    public string? Mobile { get; set; }
    public string? Email { get; set; }
    public string? Duty { get; set; }
}
