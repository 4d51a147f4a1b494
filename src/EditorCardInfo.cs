/*
 * Serializable per-card record for editor views: the card GUID, counts, ownership, new, gallery
 * and phantom flags, and a list index, with the database entry fetched lazily. Both constructors
 * set index to -1, isNew to false and both extra counts to zero.
 */
using BrisaTec;
using BrisaTec.Ccg;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	[System.Serializable]
	public class EditorCardInfo {

		public GUID		cardguid;
		public uint		Count;
		public uint		CountInCollection;
		public uint		CountInDeck;
		public bool		isOwned;
		public bool		isNew;
		public bool		allowGallery;
		public bool		phantom;
		public int		index;

		private CardData	_data;

		public EditorCardInfo() {
			cardguid					= GUID.Invalid;
			Count						= 0;
			CountInCollection			= 0;
			CountInDeck					= 0;
			isOwned						= false;
			isNew						= false;
			allowGallery				= false;
			phantom						= false;
			index						= -1;
		}

		public EditorCardInfo(GUID guid, uint count = 0, bool owned = false, bool gallery = false, bool phantom = false) {
			cardguid					= guid;
			Count						= count;
			CountInDeck					= 0;
			CountInCollection			= 0;
			isOwned						= owned;
			isNew						= false;
			allowGallery				= gallery;
			this.phantom				= phantom;
			index						= -1;
		}

		public CardData Data {
			get {
				// Refetches when nothing is cached for a valid GUID, or when the cached entry's
				// guid differs from cardguid, so changing cardguid takes effect on the next read;
				// an invalid GUID with nothing cached returns null.
				if((_data == null && cardguid.IsValid) || (_data != null && _data.guid != cardguid)) {
					_data				= MTSingleton<CardDatabase>.Instance.GetCardData(cardguid, "");
				}
				return _data;
			}
		}

		public bool IsFullArt {
			get {
				CardData carddata = Data;
				return carddata != null && carddata.IsFullArt;
			}
		}
	}
}
