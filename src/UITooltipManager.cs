/*
 * The UI tooltip version of the Tooltip Manager.
 */
namespace BrisaTec.Ccg {
/// <summary>
/// Binds the generic manager to UITooltip.
/// </summary>
public class UITooltipManager : TooltipManager<UITooltip> {
}
}
