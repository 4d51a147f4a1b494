/*
 * Card effect with no valid targets whose Activate always returns Success without touching game
 * state; the constructor's flag is only stored in mode.
 */
using BrisaTec;
using BrisaTec.Ccg;
using BrisaTec.Util;

using Debug = BrisaTec.XDebug;

namespace BrisaTec.Ccg
{
    /////////////////////////////////////////////////////////////////////////////////////
    public class AllowClobberTags : CardEffect
    {
        public override TargetFlagSet ValidTargetFlags
        {
            get { return TargetFlagPreset.None; }
        }
        private bool mode;

        public AllowClobberTags(bool isClobberBy)
        {
            mode = isClobberBy;
        }

        public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
        {
            return new ActivationResult(ActivationResultType.Success, null);
        }
    }
}
