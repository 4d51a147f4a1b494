/*
 * Draws a player's mana as a row of gem sockets, with one gem instantiated per socket in Init.
 * UpdateMana assigns sockets in display order, placing each type's unspent gems, then temporary
 * gems, then spent gems, and blanks the rest. Only after that does it let the base class copy the
 * new counts, so during the loop the inherited gems, mana and temp arrays still hold the previous
 * counts used to tell old gems from new. InitGlows stores a card's casting cost per type, and
 * updateGlows marks matching gems as threatened, keeping any cost not yet covered for the next
 * update.
 */
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
public class ManaBar : ManaBarBase
{
   public RectTransform[] gemSockets;

   /// <summary>
   /// Casting cost per mana type still waiting for a gem to mark. ClearGlows resets it to zero.
   /// </summary>
   private readonly int[] glowsRemaining = new int[ManaSlotCount];

   ManaBarGem[] manaGems;

   public override void Init(Player player)
   {
      base.Init(player);
      manaGems = new ManaBarGem[gemSockets.Length];
      if (XDebug.Verify(GemPrefab != null)) 
      {
         for (int i = 0; i < gemSockets.Length; ++i)
         {
            manaGems[i] = Instantiate(GemPrefab, gemSockets[i]);
            if (XDebug.Verify(manaGems[i] != null))
            {
               manaGems[i].Init(this, i);
            }
         }
      }
   }

   /// <summary>
   /// Returns the first socket whose gem sorts after manaType in display order, or the last socket
   /// if none does. For example, with gem orders 0,0,1,3 and manaType at order 2, the result is
   /// socket 3.
   /// </summary>
   public int GetBurnGemSocket(ManaType manaType)
   {
      int displayOrder = GetManaDisplayOrder(manaType);
      for (int i = 0; i < manaGems.Length; ++i)
      {
         if (displayOrder < GetManaDisplayOrder(manaGems[i].ManaType))
         {
            return i;
         }
      }

      return manaGems.Length - 1;
   }

   public override void UpdateMana(RefreshCause refreshCause, int[] gems, int[] mana, int[] temp)
   {
      if (manaGems == null)
      {
         base.UpdateMana(refreshCause, gems, mana, temp);
         return;
      }

      int gemSocket = 0;
      for (int manaTypeOrder = 0; manaTypeOrder < ManaTypeCount; ++manaTypeOrder)
      {
         // Only the first ManaTypeCount display positions are walked. The extra slot at index
         // ManaTypeCount in the count arrays is read by the base class for the bubble.
         int manaTypeIdx = (int)GameDatabase.Instance.uiData.ManaDisplayOrder[manaTypeOrder];
         {
            int     manaCount = mana[manaTypeIdx];
            int thisManaCount = this.mana[manaTypeIdx];

            // Gems this type already had unspent keep their place first; the surplus from the new
            // count then fills further sockets.
            for (; manaCount > 0 && thisManaCount > 0; --manaCount, --thisManaCount, ++gemSocket)
            {
               manaGems[gemSocket].Set(refreshCause, (ManaType)manaTypeIdx, ManaBarGem.GemState.Unused);
            }

            for(;manaCount > 0; --manaCount, ++gemSocket)
            {
               manaGems[gemSocket].Set(refreshCause, (ManaType)manaTypeIdx, ManaBarGem.GemState.Unused,
                    refreshCause != RefreshCause.Burn); // Don't animate burning new gems, these will all be visible after the ring shuffles. Do animate for predictive burn.
            }

            int tempCount = temp != null ? temp[manaTypeIdx] : 0;
            int thisTempCount = this.temp[manaTypeIdx];
            for (; tempCount > 0 && thisTempCount > 0; --tempCount, --thisTempCount, ++gemSocket)
            {
               manaGems[gemSocket].Set(refreshCause, (ManaType)manaTypeIdx, ManaBarGem.GemState.Temp);
            }

            for (; tempCount > 0; --tempCount, ++gemSocket)
            {
               manaGems[gemSocket].Set(refreshCause, (ManaType)manaTypeIdx, ManaBarGem.GemState.Temp);
            }
            // Spent gems are owned minus unspent, floored at zero. New spent gems are placed
            // first, then the ones spent before; for example, 1 spent before and 3 now gives 2
            // sockets from the first loop and 1 from the second.
            int     usedGemCount = Mathf.Max(0, gems[manaTypeIdx] - mana[manaTypeIdx]);
            int thisusedGemCount = Mathf.Max(0, this.gems[manaTypeIdx] - this.mana[manaTypeIdx]);
            for (;usedGemCount > thisusedGemCount;--usedGemCount,++gemSocket)
            {
               manaGems[gemSocket].Set(refreshCause, (ManaType)manaTypeIdx, ManaBarGem.GemState.Used);
            }
            for (;usedGemCount>0 && thisusedGemCount>0;--usedGemCount,--thisusedGemCount,++gemSocket)
            {
               manaGems[gemSocket].Set(refreshCause, (ManaType)manaTypeIdx, ManaBarGem.GemState.Used);
            }
         }
      }
      for (; gemSocket < manaGems.Length; ++gemSocket)
      {
         manaGems[gemSocket].Set(refreshCause, ManaType.Clear, ManaBarGem.GemState.Empty);
      }

      // Must come after the socket loop, because it overwrites the previous counts the loop
      // compares against.
      base.UpdateMana(refreshCause, gems, mana, temp);

      // Re-applies any pending glows to the freshly set gems.
      updateGlows();
   }

   public override void InitGlows(Card card)
   {
      ClearGlows();
      // && binds tighter than ||, so this returns when neither the hand nor the card is visible,
      // or when the cost cannot be paid.
      if (!player.Hand.IsVisible() && !card.IsVisible || !player.CanPayCastingCost(card))
      {
         return;
      }
      SCard sCard = GameController.Instance.SGame.GetEntity<SCard>(card.Iid);
      if (sCard != null)
      {
         for (int manaTypeIdx = 0; manaTypeIdx < ManaSlotCount; ++manaTypeIdx)
         {
            glowsRemaining[manaTypeIdx] = sCard.GetCastingCost((ManaType)manaTypeIdx);
         }
      }
      updateGlows();
   }

   public override void ClearGlows()
   {
      foreach (ManaBarGem gem in manaGems)
      {
         if (gem != null)
         {
            gem.Threaten(false);
         }
      }

      for (int manaType = 0; manaType < ManaSlotCount; ++manaType)
      {
         glowsRemaining[manaType] = 0;
      }
   }

   void updateGlows()
   {
      for (int manaType = 0; manaType < ManaSlotCount; ++manaType)
      {
         // Stops for a type when its cost is covered or no markable gem is left. The remainder
         // stays for later calls from UpdateMana.
         while (glowsRemaining[manaType] > 0 && initGlow((ManaType)manaType))
         {
            --glowsRemaining[manaType];
         }
      }
   }

   bool initGlow(ManaType manaType)
   {
      // A Clear cost is counted off without marking any gem.
      if (manaType == ManaType.Clear)
      {
         return true;
      }

      // Scans from the last socket down and marks one unspent or temporary gem of this type that
      // is not already threatened.
      for (int gemSocket = manaGems.Length-1; gemSocket>=0; --gemSocket)
      {
         if (manaGems[gemSocket].ManaType == manaType
             && (manaGems[gemSocket].State == ManaBarGem.GemState.Unused || manaGems[gemSocket].State == ManaBarGem.GemState.Temp)
             && manaGems[gemSocket].displayState != ManaBarGem.DisplayState.Threaten)
         {
            manaGems[gemSocket].Threaten(true);
            return true;
         }
      }
      return false;
   }
}
}
