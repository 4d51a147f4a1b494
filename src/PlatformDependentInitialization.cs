/*
 * Declares an Init method that does nothing, plus empty nested generic classes.
 */
using UnityEngine;

namespace BrisaTec.Ccg {
  public class PlatformDependentInitialization {
    public class Test<T, U> {
      public class Nested<V> {

      }
    }

    public static void Init() {
    }
  }
}
