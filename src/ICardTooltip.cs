/*
 * Tooltip that reports its height for a given width, can be positioned and sized, and can be
 * destroyed.
 */
namespace BrisaTec.Ccg
{
  public interface ICardTooltip
  {
    float CalculateHeight(float width);

    void SetPositionAndHeight(float ypos, float height);

    void Destroy();
  }
}
