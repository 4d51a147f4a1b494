/*
 * Persistence data that also carries a readable and writable long sequence number.
 */
namespace BrisaTec
{
  public interface ISequencedPersistenceData : IPersistenceData
  {
    long PersistenceSequenceNumber { get; set; }
  }
}
