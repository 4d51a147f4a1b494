/*
 * Shows mana compactly as pips, one for each mana type that has gems or unspent mana. Pips are
 * packed into the slots in display order, walked forwards or backwards according to LeftToRight.
 * Each pip shows the type's symbol and its unspent count, and leftover slots are hidden.
 */
using UnityEngine;
using UnityEngine.UI;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
public class ManaBarPortrait : ManaBarBase
{
    public Transform[] pips;
    public ManaBarPortraitPip pipPrefab;
    public bool LeftToRight;

    public override void UpdateMana(RefreshCause refreshCause, int[] gems, int[] mana, int[] temp)
    {
        base.UpdateMana(refreshCause, gems, mana, temp);
        if (!XDebug.Verify(pips != null))
        {
            return;
        }

        int pipIndex = 0;
        // The start index is the first or last display position, and the loop ends when it leaves
        // the array in either direction.
        int manaTypeIdx = LeftToRight ? 0 : GameDatabase.Instance.uiData.ManaDisplayOrder.Length-1;
        int manaTypeOrderInc = LeftToRight ? 1 : -1;
        for(int manaTypeOrder = manaTypeIdx; manaTypeOrder < GameDatabase.Instance.uiData.ManaDisplayOrder.Length && manaTypeOrder >=0; manaTypeOrder += manaTypeOrderInc)
        {
            int manaType = (int)GameDatabase.Instance.uiData.ManaDisplayOrder[manaTypeOrder];
            if (manaType < ManaTypeCount)
            {
                int tempMana = temp != null ? temp[manaType] : 0;
                int gemCount = gems != null ? gems[manaType] : 0;
                // The shown count is unspent plus temporary mana; for example, 3 gems with 1
                // unspent and 1 temporary shows 2.
                int unusedCount = (mana != null ? mana[manaType] : 0) + tempMana;
                if (unusedCount > 0 || gemCount > 0)
                {
                    setPip(pipIndex++, (ManaType)manaType, gemCount, unusedCount);
                }
            }
        }

        for (; pipIndex < pips.Length; ++pipIndex)
        {
            setPip(pipIndex, ManaType.Clear, 0, 0);
        }
    }

    /// <summary>
    /// A pip is instantiated under a slot only when the slot first has something to show. A slot
    /// with nothing has its pip hidden, or stays empty if it has no pip.
    /// </summary>
    void setPip(int index, ManaType manaType, int gemCount, int unusedCount)
    {
        if (!XDebug.Verify(pips != null && index < pips.Length))
        {
            return;
        }

        ManaBarPortraitPip pip = pips[index].GetComponentInChildren<ManaBarPortraitPip>();
        if (pip == null)
        {
            if (gemCount <= 0 && unusedCount <= 0)
            {
                return;
            }
            if (!XDebug.Verify(pipPrefab != null))
            {
                return;
            }
            pip = Instantiate(pipPrefab, pips[index]);
        }

        if (!XDebug.Verify(pip != null))
        {
            return;
        }

        if (gemCount <= 0 && unusedCount <= 0)
        {
            pip.gameObject.SetActive(false);
            return;
        }
        pip.gameObject.SetActive(true);
        if(XDebug.Verify(pip.Gem != null))
        {
            // ManaType.Count gets the blank gem. Other types take their symbol when the index is
            // in range; otherwise the sprite is kept.
            if (manaType == ManaType.Count)
            {
                pip.Gem.sprite = GameDatabase.Instance.uiData.BlankManaGem;
            }
            else if ((int)manaType < GameDatabase.Instance.uiData.manaSymbols.Length)
            {
                pip.Gem.sprite = GameDatabase.Instance.uiData.manaSymbols[(int)manaType];
            }
            pip.Gem.color = GameDatabase.Instance.uiData.UnspentManaGemColor;
        }

        if(XDebug.Verify(pip.Count != null))
        {
            pip.Count.Text = unusedCount.ToString();
        }
    }
}
}
