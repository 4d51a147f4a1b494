/*
 * Event system handler interface that receives the end of a game with the winner's index.
 */
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg
{
  public interface IEndGameHandler : IEventSystemHandler
  {
    void OnEndGame(int winnerIndex);
  }
}
