namespace BrisaTec.Ccg
{
	/// <summary>
	/// A scene entity stacked under another in the same slot (a player modifier under the one that
	/// replaced it); the scene-side counterpart of ISubSEntity.
	/// </summary>
	public interface ISubEntity : IEntity
	{
	}
}
