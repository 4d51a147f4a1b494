/*
 * Proxies a Unity UI Slider prefab and adds only navigation targets on top of the shared proxy
 * behaviour. Setting NavigationPrevious or NavigationNext stores the Selectable and immediately
 * passes both targets to ProxySelectable.UpdateNavigation.
 */
using UnityEngine;
using UnityEngine.UI;
using BrisaTec.Util;

namespace BrisaTec.Ccg {
[ExecuteInEditMode]
public class ProxySlider : ProxyPrefabBase<UnityEngine.UI.Slider> {
    [SerializeField]
    public Selectable _NavigationPrevious;
    [SerializeField]
    public Selectable _NavigationNext;
    
    ////////////////////////////////////////
    //// Properties ////////////////////////
    
    public Selectable NavigationPrevious {
        get => _NavigationPrevious;
        set {
            _NavigationPrevious = value;
            UpdateNavigation();
        }
    }
    public Selectable NavigationNext {
        get => _NavigationNext;
        set {
            _NavigationNext = value;
            UpdateNavigation();
        }
    }

    ////////////////////////////////////////
    //// Refresh ///////////////////////////

    private void UpdateNavigation()
    {
        // Both links are resent on every change, so setting one link keeps the other as stored.
        ProxySelectable.UpdateNavigation(this, _NavigationNext, _NavigationPrevious);
    }
}

}
