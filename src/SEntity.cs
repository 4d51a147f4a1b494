/*
 * Abstract base whose subclasses expose their ISEntity view through one property.
 */
using BrisaTec;

namespace BrisaTec.Ccg {
  public abstract class SEntity {

    public abstract ISEntity ISEntity { get; }
  }
}
