/*
 * Lets a creature attack the opposing player by way of a lane, chosen while the creature is
 * dragged or picked from the creature action menu. OnDragCreature casts a ray from the creature's
 * lane position toward the mouse's point on the ground plane. It picks the nearest of the
 * creature's own lane and its two neighbours, and stores that lane's index in attackViaLaneIndex,
 * with -1 meaning none. Pointer enter and exit show or hide that lane's preview for the attacker.
 * A drop, or a click while the action menu is open, hands the creature to the chosen lane's
 * OnDrop.
 */
using BrisaTec;
using BrisaTec.Util;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg
{
public class PlayerShieldTarget : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler, IDropHandler
{
    private static readonly int AnimatorParamSelected = Animator.StringToHash("Selected");
    private static readonly int AnimatorParamTargeting = Animator.StringToHash("Targeting");

    public Player Player;

    public Vector3 Position;
    public float Radius;

    public Animator Animator;
    public GameObject ModalSelectionCanvas;

    /// <summary>
    /// Reads false and ignores writes when no canvas is assigned.
    /// </summary>
    private bool ModalSelectionCanvasEnabled
    {
        get { return ModalSelectionCanvas != null && ModalSelectionCanvas.activeSelf; }
        set
        {
            if (ModalSelectionCanvas != null)
                ModalSelectionCanvas.SetActive(value);
        }
    }

    private int attackViaLaneIndex = -1;
    public int AttackViaLaneIndex { get => attackViaLaneIndex; set => attackViaLaneIndex = value; }

    /// <summary>
    /// Null while no lane is chosen; otherwise looks the lane up on the player's team by the stored
    /// index.
    /// </summary>
    public Lane AttackViaLane
    {
        get
        {
            if (AttackViaLaneIndex == -1)
                return null;
            return Player.Team.Lanes.Get(AttackViaLaneIndex);
        }
    }
    private bool pointerInside;

    public void Init()
    {
    }

    public void ShowTargetingHighlight(bool enabled)
    {
        Animator.SetBool(AnimatorParamTargeting, enabled);
    }

    public void ShowTargetedHighlight(bool enabled)
    {
        Animator.SetBool(AnimatorParamSelected, enabled);
    }

    /// <summary>
    /// Returns the point on a circle of Radius around Position that faces the lane; e.g. Position
    /// (0,0,0), Radius 2 and lane (0,0,10) give (0,0,2). If the lane sits exactly at Position the
    /// direction normalizes to zero and Position is returned.
    /// </summary>
    public Vector3 GetAttackTarget(Vector3 lanePosition)
    {
        var dir = lanePosition - Position;
        dir.Normalize();
        return Position + dir * Radius;
    }

    public void ShowAttackPreview(int laneIndex)
    {
        CreateAttackGuide(laneIndex);
        ShowTargetedHighlight(true);
    }

    public void HideAttackPreview(int laneIndex)
    {
        DestroyAttackGuide(laneIndex);
        ShowTargetedHighlight(false);
    }

    private void CreateAttackGuide(int laneIndex)
    {
    }

    private void DestroyAttackGuide(int laneIndex)
    {
    }

    public void OnBeginDragCreature(Creature creature)
    {
        ModalSelectionCanvasEnabled = true;
    }

    public void OnEndDragCreature(Creature creature)
    {
        ModalSelectionCanvasEnabled = false;
    }

    /// <summary>
    /// Does nothing unless the pointer is over the shield and the creature is actually being
    /// dragged.
    /// </summary>
    public void OnDragCreature(Creature creature)
    {
        if (pointerInside && creature != null && creature.Dragging)
        {
            var startPos = creature.lane.GetCreaturePosition(creature.GetLaneLine());
            Vector3 endPos;
            {
                // The mouse is clamped to the screen before building the ray, and the point is
                // taken on the horizontal plane y = 0; if the ray runs parallel to it, the chosen
                // lane is left as it was.
                var mousePos2 = new Vector3(Mathf.Clamp(Input.mousePosition.x, 0.0f, Screen.width), Mathf.Clamp(Input.mousePosition.y, 0.0f, Screen.height), 0.0f);
                var mouseRay = Camera.main.ScreenPointToRay(mousePos2);
                var plane = new Plane(Vector3.up, 0.0f);
                if (plane.Raycast(mouseRay, out var rayDist))
                    endPos = mouseRay.GetPoint(rayDist);
                else
                    return;
            }
            Ray ray = new Ray(startPos, endPos - startPos);
            // Any real distance is below this starting value, so the first lane found always
            // becomes the best.
            float bestDistance = 9999.0f;
            Lane bestLane = null;
            {
                // Lanes that come back null, such as beyond either end of the row, are skipped.
                // Each candidate is measured at its creature position 2. On a tie the earlier lane
                // wins, because the test is strictly less-than.
                var lane = Player.Team.Lanes.Get(creature.lane.Index - 1);
                if (lane != null)
                {
                    var dist = DistanceToLine(ray, lane.GetCreaturePosition(2));
                    if (dist < bestDistance)
                    {
                        bestDistance = dist;
                        bestLane = lane;
                    }
                }
            }
            {
                var lane2 = Player.Team.Lanes.Get(creature.lane.Index);
                if (lane2 != null)
                {
                    var dist = DistanceToLine(ray, lane2.GetCreaturePosition(2));
                    if (dist < bestDistance)
                    {
                        bestDistance = dist;
                        bestLane = lane2;
                    }
                }
            }
            {
                var lane3 = Player.Team.Lanes.Get(creature.lane.Index + 1);
                if (lane3 != null)
                {
                    float dist = DistanceToLine(ray, lane3.GetCreaturePosition(2));
                    if (dist < bestDistance)
                    {
                        bestDistance = dist;
                        bestLane = lane3;
                    }
                }
            }
            // Nothing changes while the nearest lane is the one already chosen, so the preview
            // isn't rebuilt on every drag step.
            if (bestLane != null && attackViaLaneIndex != bestLane.Index)
            {
                var prevAttackLane = AttackViaLane;
                if (prevAttackLane != null)
                {
                    prevAttackLane.HideAttackPreview(creature);
                    attackViaLaneIndex = -1;
                }

                // If the creature can't attack the nearest lane, the index stays -1 after the old
                // preview is cleared, and no lane is shown.
                if (creature.CanAttackLane(bestLane))
                {
                    attackViaLaneIndex = bestLane.Index;
                    AttackViaLane.ShowAttackPreview(creature);
                }
            }
        }
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        pointerInside = true;
        if (AttackViaLane != null)
        {
            var creature = GetDragOrModalAttacker(eventData);
            if (creature != null)
                AttackViaLane.ShowAttackPreview(creature);
        }
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (!GameController.IsGameValid)
            return;
        // The chosen lane is cleared only when there is an attacker; otherwise the index survives
        // the exit.
        pointerInside = false;
        if (AttackViaLane != null)
        {
            var creature = GetDragOrModalAttacker(eventData);
            if (creature != null)
            {
                AttackViaLane.HideAttackPreview(creature);
                attackViaLaneIndex = -1;
            }
        }
    }

    /// <summary>
    /// Click path for the action menu: it marks the action as done, hands the creature to the lane,
    /// then closes the menu.
    /// </summary>
    public void OnPointerClick(PointerEventData eventData)
    {
        var creature = ModalStates.Instance.GetActorForState<Creature>(ModalState.CreatureActionMenu);
        if (creature != null && AttackViaLane != null)
        {
            creature.PerformedTargetedAction = true;
            AttackViaLane.OnDrop(creature);
            ModalStates.Instance.Clear(ModalState.CreatureActionMenu);
        }
    }

    /// <summary>
    /// An object being dragged takes priority: if it isn't a dragging creature the result is null
    /// and the modal menu isn't consulted.
    /// </summary>
    private Creature GetDragOrModalAttacker(PointerEventData eventData)
    {
        if (eventData.pointerDrag != null)
        {
            var creature = eventData.pointerDrag.GetComponent<Creature>();
            if (creature != null && creature.Dragging)
                return creature;
        }
        else if (ModalStates.Instance.IsActive(ModalState.CreatureActionMenu))
        {
            return ModalStates.Instance.GetActorForState(ModalState.CreatureActionMenu) as Creature;
        }
        return null;
    }

    public void OnDrop(PointerEventData eventData)
    {
        if (eventData.pointerDrag != null)
        {
            var creature = eventData.pointerDrag.GetComponent<Creature>();
            if (creature != null && creature.Dragging && AttackViaLane != null)
            {
                AttackViaLane.OnDrop(creature);
            }
        }
    }

    /// <summary>
    /// Perpendicular distance from the point to the ray's line: Unity keeps a Ray's direction at
    /// unit length, so the cross product's magnitude is that distance. Points behind the origin
    /// count too.
    /// </summary>
    public static float DistanceToLine(Ray ray, Vector3 point)
    {
        return Vector3.Cross(ray.direction, point - ray.origin).magnitude;
    }
}

}
