/*
 * Rewards gold: each Evaluate draws an amount between Min and Max from the context's Rng, adds it
 * to context.Gold and sends a reward message for the current node.
 */
namespace BrisaTec.Ccg
{
	public class CrucibleEventGold : CrucibleEventTableHandler
	{
		public int Min;
		public int Max;

		private CrucibleEventGold( ) : base( null )
		{ }

		public CrucibleEventGold( CrucibleEventTableHandlerBaseArguments baseArgs, int min, int max )
			: base( baseArgs )
		{
			Min = min;
			Max = max;
		}

		public override void Evaluate( SCrucibleEventContext context )
		{
			int gold = context.Rng.GenerateInt( Min, Max );
			context.Gold += gold;
			context.SendMessage( new CrucibleEventRewardGold_FeCl( context.Id, context.NodeId, gold ) );
		}
	}
}
