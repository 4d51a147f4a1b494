
/*
 * Emote categories; Count is 12, the number of categories before it.
 */
namespace BrisaTec.Ccg
{
  public enum EmoteClass
  {
    Greeting,
    Win,
    Lose,
    Praise,
    Diss,
    Thanks,
    Oops,
    Threaten,
    Boast,
    GoodGame,
    PlayAgain,
    Thinking,
    Count,
  }
}
