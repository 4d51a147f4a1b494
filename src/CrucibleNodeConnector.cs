/*
 * Draws the link between two crucible nodes. Initialize centres the link between them, aims it
 * from the first node to the second and stretches the path to their distance. AnimateReachable
 * then grows a highlight and sends a head object from the opposite end toward a target node, first
 * flipping the connector 180 degrees when it points away from that target. Once reachable, a
 * connector never animates again; later calls only run the callback. The reversed flag records
 * which way it currently faces.
 */
using System;
using BrisaTec.Util;
using UnityEngine;
using XDebug = BrisaTec.XDebug;

namespace BrisaTec.Ccg
{
    public class CrucibleNodeConnector : MonoBehaviour
    {
        private static readonly int animatorParamIsReachable = Animator.StringToHash("IsReachable");
        private static readonly int animatorParamDestroy = Animator.StringToHash("Destroy");

        public Animator HighlightAnimator;
        public Transform Path;
        public Transform Highlight;

        private CrucibleNode node1;
        private CrucibleNode node2;
        /// <summary>
        /// False means the connector faces from node1 to node2, as Initialize sets it. True means a
        /// 180-degree flip has made it face from node2 to node1.
        /// </summary>
        private bool reversed;

        private bool isReachable;

        public bool IsReachable
        {
            get => isReachable;
            set
            {
                isReachable = value;
                HighlightAnimator.SetBool(animatorParamIsReachable, value);
            }
        }

        public void Initialize(CrucibleNode node1, CrucibleNode node2)
        {
            this.node1 = node1;
            this.node2 = node2;

            name = $"CrucibleNodeConnector({node1.Id}-{this.node2.Id})";

            // Example: nodes at x,z (0,0) and (6,8) put the connector at (3,4) at its own height,
            // with a path z scale of 10.
            Vector3 position = (node1.transform.position + node2.transform.position) * 0.5f;
            Vector3 difference = node2.transform.position - node1.transform.position;
            float scale = difference.magnitude;

            position.y = transform.position.y;
            transform.position = position;

            transform.rotation = Quaternion.LookRotation(node2.transform.position - node1.transform.position);

            Path.transform.localScale = new Vector3(Path.transform.localScale.x, Path.transform.localScale.y, scale);
        }

        public void AnimateReachable(CrucibleNode target, Action callback)
        {
            CrucibleNode local;

            // local is the start end, the node opposite the target. For example, when unreversed
            // and targeting node1, local becomes node2 and the connector turns to face node1. A
            // target that is neither node fails Verify and returns without invoking the callback.
            if (!reversed)
            {
                local = node1;
                if (target == node1)
                {
                    local = node2;
                    transform.rotation *= Quaternion.Euler(0, 180, 0);
                    reversed = true;
                }
                else if (!XDebug.Verify(target == node2))
                {
                    return;
                }
            }
            else
            {
                local = node2;
                if (target == node2)
                {
                    local = node1;
                    transform.rotation *= Quaternion.Euler(0, 180, 0);
                    reversed = false;
                }
                else if (!XDebug.Verify(target == node1))
                {
                    return;
                }
            }

            // IsReachable is set before the animation starts, so a repeated call during or after
            // it only invokes the callback, although the flip above still applies.
            if (!IsReachable)
            {
                IsReachable = true;

                // Animate
                Vector3 position = (local.transform.position + target.transform.position) * 0.5f;
                position.y = Highlight.transform.position.y;

                Vector3 startPosition = local.transform.position;
                startPosition.y = Highlight.transform.position.y;

                Vector3 difference = target.transform.position - local.transform.position;
                float originalScale = difference.magnitude;
                // The highlight scales along z from 0 to the full distance while it moves from the
                // start node to the midpoint.
                Vector3 startScale = new Vector3(Highlight.transform.localScale.x, 1, 0);
                Vector3 endScale = new Vector3(Highlight.transform.localScale.x, 1, originalScale);

                // Duration equals the distance between the nodes, so the head covers one distance
                // unit per duration unit whatever the connector length.
                float duration = originalScale;

                AnimPath.Animate(
                    Highlight.gameObject,
                    new[]
                    {
                        new AnimPath.Node(startPosition, Highlight.transform.rotation, startScale, 0),
                        new AnimPath.Node(position, Highlight.transform.rotation, endScale, duration)
                    },
                    null,
                    AnimPath.PathFlags.Default);

                GameObject head = Instantiate(GlobalSingleton<GameDatabase>.Instance.prefabs.CrucibleNodeConnectorHead, transform);
                AnimPath.Animate(
                    head.gameObject,
                    new[]
                    {
                        new AnimPath.Node(
                            local.transform.position,
                            0
                        ),
                        new AnimPath.Node(
                            target.transform.position,
                            duration
                        )
                    },
                    () =>
                    {
                        // The target node becomes reachable only when the head arrives. The head
                        // then either plays its Destroy trigger or, lacking an Animator, is
                        // destroyed at once, before the caller's callback runs.
                        target.IsReachable = true;

                        Animator animator = head.GetComponent<Animator>();

                        if (XDebug.Verify(animator != null))
                        {
                            animator.SetTrigger(animatorParamDestroy);
                        }
                        else
                        {
                            Destroy(head.gameObject);
                        }

                        callback?.Invoke();
                    },
                    AnimPath.PathFlags.Default
                );
            }
            else
            {
                callback?.Invoke();
            }
        }
    }
}
