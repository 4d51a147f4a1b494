/*
 * Holds inspector values for a TutorialInfoBox prefab instance and copies them onto that instance
 * once it is initialised. It copies the alignment, the text localised from TextKey, and the arrow
 * direction.
 */
using BrisaTec.Util;
using BrisaTec;
using UnityEngine;
using UnityEngine.Rendering;

#pragma warning disable 618

namespace BrisaTec.Ccg
{
  public class TutorialInfoBoxProxy : ProxyPrefabBase<TutorialInfoBox>
  {
    // the properties of the instance will be set to match these values
    public TextAlignment Alignment = TextAlignment.Center;
    public string TextKey;
    public TutorialHintInfoArrow ArrowDir;

    protected override void InitializeInstance(GameObject proxyInstance)
    {
      base.InitializeInstance(proxyInstance);
      updateInstanceProps();
    }

    private void updateInstanceProps()
    {
      // Does nothing until the proxy has created its instance.
      if (IsInstantiated)
      {
        Instance.Alignment = Alignment;
        Instance.Text = Localization.Get(TextKey);
        Instance.SetActiveArrows(ArrowDir);
      }
    }
  }
}
