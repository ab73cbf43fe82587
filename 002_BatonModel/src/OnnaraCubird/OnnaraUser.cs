/*
 * Pairs a required ComUserInfo with an optional detail that defaults to null.
 */
namespace Baton.Model.OnnaraCubird;

public class OnnaraUser
{
    public required ComUserInfo Info { get; set; }
    public ComUserInfoDetail? Detail { get; set; } = null;
}
