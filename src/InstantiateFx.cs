/*
 * Instantiate plays the assigned FxRoot from its prefab with default FxParams.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class InstantiateFx : MonoBehaviour
    {
        public FxRoot FxRoot;

        public void Instantiate()
        {
            FxRoot.PlayFromPrefab(this.FxRoot, new FxParams(), null);
        }
    }
}
