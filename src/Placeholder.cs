/*
 * Destroys its own GameObject during any frame update in which its card property is null.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class Placeholder : MonoBehaviour
    {
        public BaseCard card { get; set; }
        void Update()
        {
            if (card == null) {
                Destroy(this.gameObject);
            }
        }
    }
}
