/*
 * Holds only a persistence sequence number, which the explicit ISequencedPersistenceData property
 * reads from and writes to the public field.
 */
using System;

using BrisaTec.Util;

namespace BrisaTec.Ccg {
  [Serializable]
  public class PlayerTourneyHistory : ISequencedPersistenceData {
    long ISequencedPersistenceData.PersistenceSequenceNumber {
      get {
        return PersistenceSequenceNumber;
      }
      set {
        PersistenceSequenceNumber = value;
      }
    }
    public Int64 PersistenceSequenceNumber;
  }
}
