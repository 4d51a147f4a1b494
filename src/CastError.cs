
/*
 * Reasons a cast can fail, with None, which is zero, meaning no error.
 */
namespace BrisaTec.Ccg
{
  public enum CastError
  {
    None,
    InternalError,
    OwnerCantPlay,
    AnotherPlayerIsMakingADecision,
  }
}
