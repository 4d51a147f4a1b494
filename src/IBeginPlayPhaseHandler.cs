/*
 * Event system handler interface that receives the start of a play phase together with a resume
 * flag.
 */
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg
{
  public interface IBeginPlayPhaseHandler : IEventSystemHandler
  {
    void OnBeginPlayPhase(bool resume);
  }
}
