/*
 * A card variant that always reports full art and takes its art inverse aspect ratio from the
 * full-art UI setting.
 */
using UnityEngine;
using UnityEngine.UI;
using BrisaTec;

namespace BrisaTec.Ccg {
////////////////////////////////////////////////////////////////////////

public class CardEx : Card
{
	public override float ArtInverseAspectRatio { get { return GameDatabase.UiData.CardFullArtInverseAspectRatio; } }
	public override bool IsFullArt { get { return true; } }
}

} // namespace BrisaTec.Ccg
