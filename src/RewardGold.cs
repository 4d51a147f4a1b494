/*
 * Shows a gold reward. Initialize sets the labels, turns on the animator's Enabled flag, plays the
 * show effect and starts a coroutine that counts AmountText up from zero to the amount. Hide
 * clears the flag, plays the hide effects and deactivates the object once HideAnimationLength has
 * passed. CancelAmountAnimate ends the count early; the final number is written either way.
 */
using System.Collections;
using BrisaTec.Util;
using UnityEngine;
using TMPro;

namespace BrisaTec.Ccg
{
  public class RewardGold : MonoBehaviour
  {
    static int AnimatorParamShow = Animator.StringToHash("Enabled");

    public Animator Animator;
    public TextMeshProUGUI AmountText;
    public TextMeshProUGUI CoinText;
    public Transform CoinsParent;
    public FxRoot ShowFxPrefab;
    public FxRoot HideFxPrefab;
    public FxRoot HideCoinFxPrefab;
    public Transform CoinLeft;
    public Transform CoinRight;
    public Transform CoinCenter;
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

      CoinText.text = Localization.Get(Localization.GetCountKey("RewardGold", amount));
      AmountText.text = Localization.GetFormattedNumber(0L);

      Animator.SetBool(AnimatorParamShow, true);
      this.SafeStartSingleCoroutine(ref AmountAnimateCoroutine, DoAmountAnimate());

      if (ShowFxPrefab != null)
        FxRoot.PlayFromPrefab(ShowFxPrefab, new FxParams(new FxEntity(0, CoinsParent), null, Amount));
    }

    public void Hide()
    {
      Animator.SetBool(AnimatorParamShow, false);

      if (HideFxPrefab != null)
        FxRoot.PlayFromPrefab(HideFxPrefab, new FxParams(new FxEntity(0, CoinsParent), null, Amount));
      
      if (HideCoinFxPrefab != null)
      {
        // The coin hide effect plays three times, once at each of CoinLeft, CoinRight and
        // CoinCenter, with this transform passed as an extra argument.
        FxRoot.PlayFromPrefab(HideCoinFxPrefab, new FxParams(new FxEntity(0, CoinLeft), null, Amount), transform);
        FxRoot.PlayFromPrefab(HideCoinFxPrefab, new FxParams(new FxEntity(0, CoinRight), null, Amount), transform);
        FxRoot.PlayFromPrefab(HideCoinFxPrefab, new FxParams(new FxEntity(0, CoinCenter), null, Amount), transform);
      }

      // Deactivation waits out HideAnimationLength so the hide animation can play first.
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

      while (Time.time < startTime + AmountAnimateStartOffset + AmountAnimateStartDuration && !AnimateAmountCanceled)
      {
        // Elapsed seconds past the offset; with Amount 1000 and duration 4, 1 s in shows
        // (int)(1000 * 1 / 4) = 250.
        float progress = Time.time - AmountAnimateStartOffset - startTime;
        AmountText.text = Localization.GetFormattedNumber((int)(Amount * progress / AmountAnimateStartDuration));
        yield return new WaitForSeconds(AmountAnimateUpdatePeriod);
      }
      // The final value is exact, since the loop's truncated steps can stop short of it.
      AmountText.text = Localization.GetFormattedNumber(Amount);
    }
  }
}
