/*
 * Deck list with a settable Equipped value of type DBID.
 */
namespace BrisaTec.Ccg
{
  public interface IDeckList
  {
    DBID Equipped { get; set; }
  }
}
