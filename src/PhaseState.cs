/*
 * Represents one entry on the game's phase-state stack: its id, the phase it belongs to, and
 * whether it still awaits a player response. The base class allows acting, card play and actions
 * only for a living player whose turn it is. Subclasses can override these checks. Checksum and
 * PrintInternal fold the same fields in the same order, so printed running values match the
 * checksum. Activate and Cancel both pop the state. Only Activate runs end-of-turn presentation
 * and finalization.
 */
using System;
using System.Linq;
using System.Text;

using BrisaTec.Util;

namespace BrisaTec.Ccg 
{
  public class PhaseState
  {
    /// <summary>
    /// The attribute keeps the private id in the JSON state, while the public property stays
    /// read-only.
    /// </summary>
    [SerializeToJson]
    private IID iid;
    public IID Iid => iid;

    public GamePhaseT GamePhase;

    public bool Pending; // is this waiting on a response/result from the player?

    /// <summary>
    /// Excluded from serialization, so a state restored from a save starts with this flag false.
    /// </summary>
    [NonSerialized]
    bool calledPreEndPhaseState;
		
		/// <summary>
		/// Lets Clone create an empty instance before copying fields into it.
		/// </summary>
		protected PhaseState() {}

		public PhaseState(IID iid, GamePhaseT phase, bool pending)
      {
        this.iid = iid;
        GamePhase = phase;
        Pending = pending;
      }

      /// <summary>
      /// Copies only the base fields into a plain PhaseState. A subclass with its own state has to
      /// override this, or its clone loses both that state and its type.
      /// </summary>
      public virtual PhaseState Clone(SGame sgame)
      {
          PhaseState psNew = new PhaseState();
          psNew.clone(this);
          return psNew;
      }
      //-----
      protected void clone(PhaseState other)
      {
        this.iid = other.iid;
        this.GamePhase = other.GamePhase;
        this.Pending = other.Pending;
      }

      public virtual bool CanAct(SGame sgame, int playerIndex)
      {
        return sgame != null
          && sgame.IsPlayersTurn(playerIndex)
          && sgame.IsPlayerAlive(playerIndex);
      }

      public virtual CastError CanPlayCard(SGame sgame, SCard scard)
      {
        if (!XDebug.Verify(sgame != null) || !XDebug.Verify(scard != null))
          return CastError.InternalError;

        if (!sgame.IsPlayersTurn(scard.owner) 
          || !sgame.IsPlayerAlive(scard.owner))
          return CastError.OwnerCantPlay;

        return CastError.None;
      }

      /// <summary>
      /// The base version ignores gameAction and checks only the game's acting player.
      /// </summary>
      public virtual bool CanPerform(SGame sgame, GameAction gameAction)
      {
        return sgame != null
          && sgame.IsPlayersTurn(sgame.ActingPlayer)
          && sgame.IsPlayerAlive(sgame.ActingPlayer);
      }

      /// <summary>
      /// Used when reinitializing from save. Anything setting external state should do so here.
      /// </summary>
      public virtual bool OnAfterJsonDeserialize1Self(SGame sgame) { return true; }
      /// <summary>
      /// Second hook after the first one; both return true here, meaning nothing needed restoring.
      /// </summary>
      public virtual bool OnAfterJsonDeserialize2Post(SGame sgame) { return true; }

      /// <summary>
      /// IgnoreIid leaves the id out, so two states that differ only in id produce the same value.
      /// </summary>
      public virtual uint Checksum(uint crc, ChecksumFlags checksumFlags = ChecksumFlags.None)
      {
        if((checksumFlags & ChecksumFlags.IgnoreIid) == 0)
          crc = CRC32.Add((uint)Iid, crc);
        crc = CRC32.Add((uint)GamePhase, crc);
        crc = CRC32.Add(Pending, crc);
        return crc;
      }

      /// <summary>
      /// The returned value is the running CRC from PrintInternal, so passing it back in as cur
      /// chains several states.
      /// </summary>
      public uint Print(StringBuilder strb, uint cur = 0, ChecksumFlags checksumFlags = ChecksumFlags.None)
      {
        strb.Append(string.Format("PhaseState({0}):{{ ", this.GetType()));
        uint crc = PrintInternal(strb, cur, checksumFlags);
        strb.Append("}\n");
        return crc;
      }

      protected virtual uint PrintInternal(StringBuilder strb, uint cur, ChecksumFlags checksumFlags)
      {
        uint crc = cur;
        if ((checksumFlags & ChecksumFlags.IgnoreIid) == 0)
          strb.AppendFormat("Iid: {0} [{1:x}]\n", Iid, crc = CRC32.Add((uint)Iid, crc));
        strb.AppendFormat("GamePhase: {0} [{1:x}]\n", GamePhase, crc = CRC32.Add((uint)GamePhase, crc));
        strb.AppendFormat("Pending: {0} [{1:x}]\n", Pending, crc = CRC32.Add(Pending, crc));
        return crc;
      }

      /// <summary>
      /// Pending is cleared first. For an EndTurn state in presentation mode, the pre-end
      /// presentation runs while this state is still on the stack. The state is then popped before
      /// FinalizeEndTurn, so finalization no longer sees it on top.
      /// </summary>
      public virtual void Activate(SGame sgame)
      {
        Pending = false;
        if (sgame.IsPresentation)
        {
          switch (GamePhase)
          {
            case GamePhaseT.EndTurn:
            using (Presentation presentation = Presentation.Build(sgame, "Activate"))
            {
              PresentPreEndPhaseState(presentation);
            }
            break;

          default:
            break;
          }
        }
        sgame.PopPhaseState();
        switch (GamePhase)
        {
          case GamePhaseT.EndTurn:
          XDebug.Log("GameSimulator.FinalizeEndTurn");
          GameSimulator.FinalizeEndTurn(sgame, false);
          break;
        }
      }

      /// <summary>
      /// Only a pending EndTurn state needs closing, which is what HardClose's call to Activate
      /// does.
      /// </summary>
      public virtual bool RequiresClose
      {
        get
        {
          return Pending && GamePhase == GamePhaseT.EndTurn;
        }
      }

      public virtual string HardClose(SGame sgame, bool isLocalUIAction)
      {
        Activate(sgame);
        return null;
      } 

      public virtual void Present(SGame sgame, Presentation presentation, bool isReload)
      {
      }

      /// <summary>
      /// Pops without Activate, so an EndTurn state cancelled this way never reaches
      /// FinalizeEndTurn.
      /// </summary>
      public void Cancel(SGame sgame)
      {
        calledPreEndPhaseState = true;
        sgame.PopPhaseState();
      }

      public virtual void PresentPreEndPhaseState(Presentation presentation)
      {
        calledPreEndPhaseState = true;
      }

      public virtual void PresentEnd(Presentation presentation)
      {

      }

      //-------------------------------------
      public override string ToString()
      {
        StringBuilder strb = new StringBuilder();
        Print(strb, 0, ChecksumFlags.None);
        return strb.ToString();
      }
    }
}
