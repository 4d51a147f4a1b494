using BrisaTec.Util;

namespace Moona
{
	/// <summary>
	/// Plays sound assets by name from the resource bundles (the MSound folder is one of them).
	/// </summary>
	public static class MoonaResourceLoader
	{
		/// <summary>
		/// Returns null, playing nothing, when the asset cannot be loaded.
		/// </summary>
		public static MHandle PlayFromResource(string name)
		{
			MPlayable playable = GlobalSingleton<BrisaTec.Ccg.AssetBundleLoader>.Instance.Load<MPlayable>(name);
			return playable != null ? playable.Play2D() : null;
		}
	}
}
