namespace BrisaTec.Ccg.Events
{
    /// <summary>
    /// Identifies a game event; AchievementSlug.cs names it through an alias only.
    /// </summary>
    public enum EventId
    {
        None
    }
}
