/*
 * Event system handler interface that receives the end of the play phase.
 */
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg
{
  public interface IEndPlayPhaseHandler : IEventSystemHandler
  {
    void OnEndPlayPhase();
  }
}
