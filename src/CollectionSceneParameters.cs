/*
 * Global singleton holding whether the collection scene shows the card collection or the art
 * collection; GetCreationParams asks for the instance to be created automatically.
 */
using BrisaTec.Util;
using Moona;
using BrisaTec.Ccg;
using BrisaTec;

namespace BrisaTec.Ccg {
	public class CollectionSceneParameters : GlobalSingleton<CollectionSceneParameters> {

		public enum CollectionMode {
			CardCollection,
			ArtCollection
		}

		public CollectionMode Mode;

		[System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "interface method")]
		public new static CreationParams GetCreationParams() {
			return new CreationParams() { AutoInstantiate = true };
		}
	}
}
