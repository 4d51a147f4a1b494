namespace BrisaTec.Ccg
{
  public enum CollectionChangeType
  {
    Added,
    Removed,
    Moved,
    /// <summary>
    /// Replaced differs from Removed followed by Added.
    /// </summary>
    Replaced, // eg. cardA becomes copyOfCardA with different variants
    Reset
  }
}
