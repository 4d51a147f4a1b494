/*
 * Shows an essence reward. Initialize sets the labels, turns on the animator's Enabled flag with
 * the amount, plays the show effect and starts a coroutine that counts AmountText up from zero.
 * Hide clears the flag, plays the hide effect and deactivates the object after
 * HideAnimationLength. CancelAmountAnimate stops the count early, and the final amount is written
 * either way.
 */
using System.Collections;
using BrisaTec.Util;
using UnityEngine;
using TMPro;

namespace BrisaTec.Ccg
{
  public class RewardEssence : MonoBehaviour
  {
    static int AnimatorParamShow = Animator.StringToHash("Enabled");
    static int AnimatorParamEssenceAmount = Animator.StringToHash("Essence Amount");

    public Animator Animator;
    public TextMeshProUGUI AmountText;
    public TextMeshProUGUI EssenceText;
    public Transform EssenceParent;
    public FxRoot ShowFxPrefab;
    public FxRoot HideFxPrefab;
    public float AmountAnimateStartOffset;
    public float AmountAnimateStartDuration;
    public float AmountAnimateUpdatePeriod;
    public float ShowAnimationLength;
    public float HideAnimationLength;

    Coroutine AmountAnimateCoroutine;
    int Amount;
    bool AnimateAmountCanceled;

    public void Initialize(int amount)
    {
      Amount = amount;

      EssenceText.text = Localization.Get(Localization.GetCountKey("RewardEssence", amount));
      AmountText.text = Localization.GetFormattedNumber(0L);

      Animator.SetBool(AnimatorParamShow, true);
      Animator.SetInteger(AnimatorParamEssenceAmount, amount);
      this.SafeStartSingleCoroutine(ref AmountAnimateCoroutine, DoAmountAnimate());

      if (ShowFxPrefab != null)
        FxRoot.PlayFromPrefab(ShowFxPrefab, new FxParams(new FxEntity(0, EssenceParent), null, Amount));
    }

    public void Hide()
    {
      Animator.SetBool(AnimatorParamShow, false);

      if (HideFxPrefab != null)
        FxRoot.PlayFromPrefab(HideFxPrefab, new FxParams(new FxEntity(0, EssenceParent), null, Amount));

      this.DoAfterDelay(HideAnimationLength, () => { gameObject.SetActive(false); });
    }

    public void CancelAmountAnimate()
    {
      AnimateAmountCanceled = true;
    }

    IEnumerator DoAmountAnimate()
    {
      float startTime = Time.time;
      yield return new WaitForSeconds(AmountAnimateStartOffset);

      // Runs for AmountAnimateStartDuration after the offset, one update per
      // AmountAnimateUpdatePeriod, unless canceled.
      while (Time.time < startTime + AmountAnimateStartOffset + AmountAnimateStartDuration && !AnimateAmountCanceled)
      {
        // Seconds since the offset wait ended; e.g. Amount 200, duration 2 and 0.5 s in shows
        // (int)(200 * 0.5 / 2) = 50.
        float progress = Time.time - AmountAnimateStartOffset - startTime;
        AmountText.text = Localization.GetFormattedNumber((int)(Amount * progress / AmountAnimateStartDuration));
        yield return new WaitForSeconds(AmountAnimateUpdatePeriod);
      }
      // Always ends on the exact amount, whether time ran out or the count was canceled.
      AmountText.text = Localization.GetFormattedNumber(Amount);
    }
  }
}
