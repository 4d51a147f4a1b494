namespace BrisaTec.Ccg
{
  /// <summary>
  /// Base of the scripted tutorial AIs: the subclass's Think(SGame) names the one action to take
  /// in the game as it stands. When it returns GameAction.Invalid, the AI keeps the action it
  /// starts with (ending the turn, see SAIBase).
  /// </summary>
  public abstract class ScriptAI : SAIBase
  {
    private readonly SGame sgame;
    private GameAction scriptedAction = GameAction.Invalid;
    private bool thought;

    protected ScriptAI(AIData aiData, SGame sgame, int playerIndex, ulong rngseed) : base(aiData, sgame, playerIndex, null)
    {
      this.sgame = sgame;
    }

    public int PlayerIndex => me;

    protected abstract GameAction Think(SGame sgame);

    /// <summary>
    /// The script is asked once; there is nothing more to think about after that.
    /// </summary>
    protected override bool Think()
    {
      if (!thought)
      {
        thought = true;
        scriptedAction = Think(sgame);
        ++totalMovesConsidered;
      }
      return false;
    }

    protected override bool ChooseAction()
    {
      if (scriptedAction.type == GameAction.Type.Invalid)
        return false;
      bestAction = scriptedAction;
      return true;
    }
  }
}
