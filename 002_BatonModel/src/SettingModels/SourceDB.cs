namespace Baton.Model.SettingModels
{
    /// <summary>
    /// One source database of the settings screen's list.
    /// </summary>
    public class SourceDB
    {
    }
}
