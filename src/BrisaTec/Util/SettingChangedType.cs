/*
 * Lists kinds of change reported for a setting, from single-item edits to a full reset.
 */
namespace BrisaTec.Util
{
    public enum SettingChangedType
    {
        Add,
        Move,
        Remove,
        Replace,
        Set,
        Reset,
    }
}
