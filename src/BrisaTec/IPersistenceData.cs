namespace BrisaTec
{
    /// <summary>
    /// Marks data that is saved to persistent storage as json (see PersistenceData).
    /// </summary>
    public interface IPersistenceData
    {
    }
}
