/*
 * Extends the Unity UI dropdown so the popup list it creates uses the enclosing canvas's sorting
 * layer and object layer. Pointer clicks go straight to the base behaviour.
 */
using BrisaTec;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class XDropdown : UnityEngine.UI.Dropdown
    {
        public override void OnPointerClick(PointerEventData eventData)
        {
            base.OnPointerClick(eventData);
        }

        protected override GameObject CreateDropdownList(GameObject template)
        {
            GameObject ret = base.CreateDropdownList(template);

            if (ret != null)
            {
                Canvas canvas = ret.GetComponent<Canvas>();

                if (canvas != null)
                {
                    Canvas parentCanvas = GetComponentInParent<Canvas>();

                    if (XDebug.Verify(parentCanvas != null))
                    {
                        // The base list carries its own Canvas. Copying the sorting layer and
                        // applying the parent's layer down the whole list hierarchy keeps it
                        // rendering with this UI. A missing parent canvas is only reported.
                        canvas.sortingLayerID = parentCanvas.sortingLayerID;
                        CcgUtil.SetLayerRecursively(
                            ret.gameObject,
                            parentCanvas.gameObject.layer
                        );
                    }
                }
            }

            return ret;
        }
    }
}
