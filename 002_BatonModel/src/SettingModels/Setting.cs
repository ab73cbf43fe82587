namespace Baton.Model.SettingModels
{
    /// <summary>
    /// One entry of the settings list.
    /// </summary>
    public class Setting
    {
    }
}
