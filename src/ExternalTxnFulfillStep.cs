/*
 * Steps in fulfilling an external transaction: record unfulfilled, front-end fulfill, then record
 * fulfilled.
 */
namespace BrisaTec.Ccg
{
  public enum ExternalTxnFulfillStep
  {
    PersistenceRecordUnfulfilled,
    FrontEndFulfill,
    PersistenceRecordFulfilled,
  }
}
