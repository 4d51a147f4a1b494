/*
 * Lays out a horizontal strip of slugs in a carousel. The horizontal scroll position picks the
 * current slug, which is centered and flat, while its neighbours are offset, tilted, pushed back
 * and shrunk more the farther they are from it. Each scroll or resize runs resizeContent, which
 * sizes the content and caches the view width, scale and spacing, and then onScroll, which
 * recomputes currentIndex and places each slug through getPosition. Slugs are then re-ordered as
 * siblings by depth. While not dragging, Update slows residual scrolling toward the current slug.
 * A separate set of Do*Animation methods moves slugs to fixed poses for new, copy, edit, delete
 * and hide transitions.
 */
using System;
using System.Collections; // For ienumerator
using System.Collections.Generic; // For list
using UnityEngine; // For monobehaviour
using UnityEngine.EventSystems; // For IPointerClickHandler
using BrisaTec;
using BrisaTec.Util;

using Math = System.Math; // For comparing numbers of different types

namespace BrisaTec.Ccg
{
    // A scroll view that supports a list of unique items called slugs. Only one
    // of the slugs is selected at a time and that selected slug is centered
    // within the scrollview. If that slug is scrolled past the center it becomes
    // centered and is the new selected slug.

    public class SlugScrollView<T> :
        XScrollView
        where T : MonoBehaviour, ISlug
    {
        // Scale of objects
        public float SlugScale = 1f;

        // Spacing of slugs as percentage of slug width, ex 0.1
        // would be 10% spacing between slugs
        public float Spacing = 0.65f;

        // Maximum velocity at which scrolling will slow to bring the nearest slug to the center of the view
        public float CenteringThreshold = 100f;

        // Rate of change from velocity to centering velocity (bigger the number the faster the velocity will
        // eventually go). Should always be greater than 1
        public float CenteringVelocity = 600f;

        // Amount of time the animation will take for other arrows
        public float AnimationTime = 0.1f;

        // Amount of time the animation will take for editing
        public float EditAnimationTime = 0.25f;


        /// <summary>
        /// The list passed to Init, held by reference, so adding or removing slugs here also
        /// changes the caller's list.
        /// </summary>
        List<T> slugs;
        /// <summary>
        /// Slug indices ordered by descending local z, cached so sortInHierarchy can skip the work
        /// while that order still holds; cleared to force a full rebuild.
        /// </summary>
        List<int> hierarchyOrder = new List<int>();

        /// <summary>
        /// One flag set shared by every slug animation in this class, both scrolling and the edit
        /// transitions.
        /// </summary>
        const AnimPath.PathFlags slugAnimPathFlags =
            AnimPath.PathFlags.CallFinishOnDestroy |
            AnimPath.PathFlags.CallFinishOnDisable |
            AnimPath.PathFlags.CallFinishOnCancel |
            AnimPath.PathFlags.CallFinishOnAppend |
            AnimPath.PathFlags.DisallowAppend |
            AnimPath.PathFlags.DestroyOnDisable |
            AnimPath.PathFlags.PositionLocal |
            AnimPath.PathFlags.RotationLocal;

        // Offsets from the selected slug
        public float[] OffsetsX = new float[] { 0f, 0.100f, 0.200f, 0.300f, 0.400f };

        // Multiple offsets because animation curves can only process 2 control points at a time
        public float[] OffsetsZ = new float[] { -10f, 20f };
        /// <summary>
        /// Extra z added per step of distance beyond the end of OffsetsZ; see getPositionHelper.
        /// </summary>
        public float ZTerm = 10f;
        /// <summary>
        /// Optional z offsets used when there are few slugs, blended toward OffsetsZ as the count
        /// grows; ignored when null or shorter than the distance.
        /// </summary>
        public float[] OffsetsZLow;                                                    // Track lower threshold motion

        /// <summary>
        /// Multipliers on slugScale by distance from the current slug; distances past the end reuse
        /// the last entry.
        /// </summary>
        public float[] Scales = new float[] { 1f, 0.80f, 0.750f, 0.715f, 0.700f };
        public float[] ScalesLow;                                                      // Track lower threshold motion

        /// <summary>
        /// Pixel gap between neighbouring slug slots, set by resizeContent to slugScale times
        /// Spacing.
        /// </summary>
        float slugSpacing = 100f;
        /// <summary>
        /// Y rotation in degrees by distance from the current slug; the sign is flipped for slugs
        /// left of the current one.
        /// </summary>
        public float[] AnglesY = new float[] { 0f, 5f };
        public float[] AnglesYLow;                                                    // Track lower threshold motion

        /// <summary>
        /// Index of the centered slug, or -1 when there is none, as after Clear or after removing
        /// the current slug.
        /// </summary>
        int currentIndex = -1;
        public int Current
        {
            get { return currentIndex; }
        }

        public T CurrentSlug
        {
            get
            {
                // Also guards against a stale index, so callers get null rather than an exception.
                if (currentIndex < 0 || currentIndex >= slugs.Count)
                {
                    return null;
                }

                return slugs[currentIndex];
            }
        }

        public Action OnSelect { get; set; }
        public Action OnCurrentChanged { get; set; }
        public bool AutoSelectOnScroll { get; set; }

        /// <summary>
        /// Last positive width of this view, kept so a later zero-size rect can still reuse it.
        /// </summary>
        float viewWidth;
        float contentWidth;
        /// <summary>
        /// Scale in pixels that resizeContent derives from the view height, unlike the public
        /// SlugScale multiplier it is built from.
        /// </summary>
        float slugScale = 1f;
        /// <summary>
        /// Non-null only while a first click on the current slug waits to see whether a second
        /// click turns it into a double click.
        /// </summary>
        Coroutine DelayedSingleClickCoroutine;
        /// <summary>
        /// Divisor used in getPositionHelper to blend the Low arrays with the normal ones.
        /// </summary>
        static readonly int lo_threshold = 4;

        protected override void Start()
        {
            base.Start();
            
            // onScroll does nothing until HasStarted, so the first layout has to be run here.
            onScroll(Vector2.zero, true);
        }

        public override void Show(bool immediate = false)
        {
            base.Show(immediate);

            // resizeContent returns false when there are no slugs or no usable size, and then the
            // layout is skipped.
            if (resizeContent())
            {
                onScroll(Vector2.zero, immediate);
            }
        }

        public void Init(List<T> slugs)
        {
            Clear();
            // Clear runs on the old list first, so passing the same list instance again destroys
            // its slugs and leaves it empty.
            this.slugs = slugs;
        }

        public void Clear()
        {
            // Forces the next sortInHierarchy to rebuild the order from scratch.
            hierarchyOrder.Clear();

            if (slugs != null)
            {
                foreach (var slug in slugs)
                {
                    Destroy(slug.gameObject);
                }

                slugs.Clear();
            }

            currentIndex = -1;
        }

        T createSlug(T slugPrefab)
        {
            if (!XDebug.Verify(slugPrefab != null))
            {
                return null;
            }

            // Parented under Content so slugs move with the scroll content; rotation is reset so
            // the layout code sets it from identity.
            var slug = Instantiate<T>(slugPrefab, Content.transform);
            
            if (XDebug.Verify(slug != null))
            {
                slug.transform.localRotation = Quaternion.identity;
            }

            return slug;
        }

        /// <summary>
        /// Only appends; it neither resizes the content nor repositions slugs, so RefreshSlugs or
        /// Show must follow to lay the new slug out.
        /// </summary>
        public T AddSlug(T slugPrefab)
        {
            var slug = createSlug(slugPrefab);
            slugs.Add(slug);
            return slug;
        }

        public T InsertSlug(T slugPrefab, int index)
        {
            if (!XDebug.Verify(index <= slugs.Count))
            {
                return null;
            }

            var slug = createSlug(slugPrefab);
            slugs.Insert(index, slug);

            // Shifts the index so that the same slug stays current after the insertion.
            if (currentIndex >= index) { currentIndex++; }

            if (resizeContent())
            {
                onScroll(Vector2.zero, true);
            }

            return slug;
        }

        public void RemoveSlug(int index)
        {
            if (!XDebug.Verify(index >= 0 && index < slugs.Count))
            {
                return;
            }

            var slug = slugs[index];
            slugs.RemoveAt(index);
            GameObject.Destroy(slug.gameObject);

            // Removing the current slug leaves none selected; the following onScroll then picks
            // one from the scroll position and treats it as a change.
            if (currentIndex == index) { currentIndex = -1; }
            else if (currentIndex > index) { currentIndex--; }

            if (resizeContent())
            {
                onScroll(Vector2.zero, true);
            }
        }

        public T CopySlug(T slugPrefab, int index, out int newIndex)
        {
            newIndex = -1;

            if (!XDebug.Verify(index < slugs.Count))
            {
                return null;
            }

            var oldSlug = slugs[index];
            var newSlug = createSlug(slugPrefab);

            if (!XDebug.Verify(newSlug != null))
            {
                return null;
            }

            // The copy goes directly after its source, which is the slot getCopyEndPosition
            // animates as center plus one.
            slugs.Insert(index + 1, newSlug);
            newIndex = index + 1;

            if (currentIndex >= newIndex) { currentIndex++; }

            if (resizeContent())
            {
                onScroll(Vector2.zero, true);
            }

            return newSlug;
        }

        bool resizeContent()
        {
            // Returns whether layout values were updated; callers only run onScroll when this is
            // true.
            if (slugs == null || slugs.Count == 0)
            {
                return false;
            }

            var rect = GetComponent<RectTransform>();

            if (!XDebug.Verify(rect != null))
            {
                return false;
            }

            // A zero-size rect falls back on the cached viewWidth and fails only if no width was
            // ever seen.
            if (rect.rect.width <= 0f || rect.rect.height <= 0f)
            {
                if (viewWidth == 0.0f)
                {
                    return false;
                }
            }
            else
            {
                //  view width doesn't change
                viewWidth = XMath.Abs(rect.rect.width);
            }

            // Scale of slug is proportional to the size of view window for convenience, force height > 0
            slugScale = Math.Max(rect.rect.height, 1f) * SlugScale;

            // Calculate spacing of slugs
            slugSpacing = slugScale * Spacing;

            // Setting width of the scroll content, the width of the scroll view window
            // plus the width of all the slugs and their spacing
            contentWidth = viewWidth + slugSpacing * (slugs.Count > 0 ? (slugs.Count - 1) : 0);
            // contentWidth exceeds viewWidth by exactly slugSpacing times (Count - 1), the
            // distance from the first slot to the last. Example: height 400, SlugScale 1, Spacing
            // 0.65 gives slugScale 400 and spacing 260, so 5 slugs in an 800 wide view give 800 +
            // 4 * 260 = 1840.
            Content.sizeDelta = new Vector2(contentWidth, Content.sizeDelta.y);

            foreach (var slug in slugs)
            {
                // Base scale only; onScroll later multiplies it by the per-distance Scales entry.
                slug.transform.localScale = new Vector3(slugScale, slugScale, slugScale);
            }

            return true;
        }

        protected override void OnRectTransformDimensionsChange()
        {
            base.OnRectTransformDimensionsChange();

            if (slugs == null)
            {
                return;
            }

            // If we don't have a content, nothing to do.
            if (!XDebug.Verify(Content != null))
            {
                return;
            }

            // Runs on layout changes too, so it returns early when there are no slugs or no
            // Content.
            if (resizeContent())
            {
                // Resize may have changed positions, so re-animate to readjust
                onScroll(Vector2.zero, true);
            }
        }

        // Update is called once per frame
        public override void Update()
        {
            base.Update();

            // Track whether scrolling should slow to a specific slug.  Defaults are used unless there is some
            // velocity and the velocity will take it away from the selected slug
            if (!IsDragging)
            {
                // Centering only acts while the position is strictly inside 0..1 and the speed has
                // dropped to CenteringThreshold or below.
                if (CenteringThreshold > 0 && horizontalNormalizedPosition > 0f && horizontalNormalizedPosition < 1f)
                {
                    if (Velocity.magnitude <= CenteringThreshold)
                    {
                        var pos = getTargetPosition(currentIndex);
                        // Distance to the current slug's target, scaled by the slug count so it is
                        // roughly in slug widths.
                        var dist = (horizontalNormalizedPosition - pos) * slugs.Count;

                        if (Velocity.sqrMagnitude > 0)
                        {
                            // Speed grows with the square of the distance. Example: 5 slugs at
                            // position 0.55 with target 0.5 gives dist 0.25 and delta 0.0625 * 600
                            // = 37.5.
                            float delta = Mathf.Abs(dist * dist * CenteringVelocity);
                            // The x part is clamped to 99% of the threshold; only x is replaced,
                            // and nothing happens once velocity is already zero.
                            Velocity = new Vector2(
                                Mathf.Clamp(dist < 0 ? -delta : delta, -CenteringThreshold * 0.99f, CenteringThreshold * 0.99f),
                                Velocity.y);
                        }
                    }
                }
            }
        }

        public void RefreshSlugs(bool immediate)
        {
            // Clearing the cached order makes the next sort rebuild it fully.
            hierarchyOrder.Clear();

            if (resizeContent())
            {
                onScroll(Vector2.zero, immediate);
            }
        }

        public override void OnEndDrag(PointerEventData data)
        {
            base.OnEndDrag(data);
        }
        
        /// <summary>
        /// Looks up the offsets for one slug from its distance to center: dx and dz as position
        /// offsets, sc as a scale factor and dr as a yaw angle.
        /// </summary>
        void getPositionHelper(int ii, int center, out float dx, out float dz, out float sc, out float dr)
        {
            // Distance from the center position
            int distance = XMath.Abs(center - ii);

            // Uses integer division before the float divide. Example: 5 slugs give (3 / 2) / 4 =
            // 0.25, 10 or more give 1, and 1 or 2 slugs give 0, so the Low arrays dominate with
            // few slugs.
            float lo = XMath.Clamp((float)((slugs.Count - 2) / 2) / (float)lo_threshold, 0f, 1f);

            // Slug offset from center position as percentage of total slug width
            int index = XMath.Clamp(distance, 0, OffsetsX.Length - 1);
            // Distances past the end of OffsetsX reuse the last entry; the value is a fraction of
            // slugScale.
            dx = slugScale * OffsetsX[index];

            if (distance < OffsetsZ.Length)
            {
                if (OffsetsZLow != null && distance < OffsetsZLow.Length)
                {
                    dz = XMath.LerpUnclamped(OffsetsZLow[distance], OffsetsZ[distance], lo);
                }
                else
                {
                    dz = OffsetsZ[distance];
                }
            }
            else
            {
                // Extrapolates linearly past the array. Example: OffsetsZ {-10, 20} and ZTerm 10
                // give 30 at distance 2 and 50 at distance 4.
                dz = OffsetsZ[OffsetsZ.Length - 1] + (distance - OffsetsZ.Length + 1) * ZTerm;
            }

            if (distance < AnglesY.Length)
            {
                if (AnglesYLow != null && distance < AnglesYLow.Length)
                {
                    dr = XMath.LerpUnclamped(AnglesYLow[distance], AnglesY[distance], lo);
                }
                else
                {
                    dr = AnglesY[distance];
                }
            }
            else
            {
                // Angles and scales do not extrapolate; far slugs keep the last value.
                dr = AnglesY[AnglesY.Length - 1];
            }

            if (distance < Scales.Length)
            {
                if (ScalesLow != null && distance < ScalesLow.Length)
                {
                    sc = XMath.LerpUnclamped(ScalesLow[distance], Scales[distance], lo);                    
                }
                else
                {
                    sc = Scales[distance];
                }
            }
            else
            {
                sc = Scales[Scales.Length - 1];
            }
        }

        void getPosition(RectTransform contentRect, int ii, int center, out Vector3 position, out Vector3 scale, out Quaternion rotation)
        {
            // Position of item relative to the contentRect
            float x = viewWidth / 2f + ii * slugSpacing;

            // Slot x is the view center plus ii spacings, so each slot sits at the view center
            // when the scroll reaches its target position.
            float dx, dz, sc, dr;
            getPositionHelper(ii, center, out dx, out dz, out sc, out dr);

            // Offsets mirror around the current slug. Example: view 800, spacing 260, slugScale
            // 400, center 2, slug 3 gives x 1180 + 40 = 1220, z 20, yaw 5 and scale 320.
            if (ii >= center)
            {
                position = new Vector3(x + dx, 0.0f, dz);
                rotation = Quaternion.Euler(0.0f, dr, 0.0f);
            }
            else
            {
                position = new Vector3(x + -dx, 0.0f, dz);
                rotation = Quaternion.Euler(0.0f, -dr, 0.0f);                
            }
            scale = new Vector3(slugScale, slugScale, slugScale) * sc;
        }

        protected override bool onScroll(Vector2 scrollDelta, bool immediate)
        {
            if (!base.onScroll(scrollDelta, immediate))
            {
                return false;
            }

            if (slugs == null)
            {
                return false;
            }

            // Returns false before Start, which is why Start calls onScroll itself.
            if (!HasStarted)
            {
                return false;
            }
            
            var orgCurrentIndex = currentIndex;
            // Rounds the position to the nearest slug. Example: 5 slugs at 0.6 give round(2.4) =
            // 2.
            currentIndex = Mathf.Clamp(Mathf.RoundToInt(horizontalNormalizedPosition * (slugs.Count - 1)), 0, (slugs.Count - 1));

            // Reposition all the slugs
            for (int ii = 0; ii < slugs.Count; ++ii)
            {
                var slug = slugs[ii] as ISlug;
                getPosition(Content, ii, currentIndex, out Vector3 position, out Vector3 scale, out Quaternion rotation);

                // Immediate mode writes transforms directly; otherwise each slug animates over
                // AnimationTime.
                if (immediate)
                {
                    slug.Transform.localPosition = position;
                    slug.Transform.localScale = scale;
                    slug.Transform.rotation = rotation;
                }
                else
                {
                    //  Animate slugs to target scale, rotation and position
                    Action endFN = null;

                    // Only slug 0's animation carries the sorting callback, so the sort runs once
                    // per scroll and not once per slug.
                    if (ii == 0) // Only do once
                    {
                        endFN = () => { sortInHierarchy(); };
                    }

                    AnimPath.Animate(slug.GameObject, position, rotation, scale, AnimationTime, endFN, slugAnimPathFlags);
                }
            }

            // Sort only on immediate. If not immediate, we do it on end animation
            if (immediate)
            {
                // Transforms are already final here, so depth order can be fixed at once.
                sortInHierarchy();
            }

            // Selection side effects run only when the rounded index changes, not on every scroll
            // step.
            if (currentIndex != orgCurrentIndex)
            {
                if (!immediate)
                {
                    // No sound for immediate layouts such as Start, resizes or inserts.
                    SelectSound?.Play2D();
                }

                // With AutoSelectOnScroll the slug reached by scrolling becomes Selected and
                // OnSelect fires too; otherwise it is only highlighted and only OnCurrentChanged
                // fires.
                if (AutoSelectOnScroll)
                {
                    if (orgCurrentIndex >= 0 && orgCurrentIndex < slugs.Count)
                    {
                        slugs[orgCurrentIndex].Selected = false;
                    }

                    if (currentIndex >= 0 && currentIndex < slugs.Count)
                    {
                        slugs[currentIndex].Selected = true;
                    }

                    OnCurrentChanged?.Invoke();
                    OnSelect?.Invoke();
                }
                else
                {
                    // Range checks are needed because the previous index may be -1.
                    if (orgCurrentIndex >= 0 && orgCurrentIndex < slugs.Count)
                    {
                        slugs[orgCurrentIndex].State = SlugState.Normal;
                    }

                    if (currentIndex >= 0 && currentIndex < slugs.Count)
                    {
                        slugs[currentIndex].State = SlugState.Highlighted;
                    }

                    OnCurrentChanged?.Invoke();
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the position after the last ordered slug whose z is at least this slug's z, so
        /// ties keep ascending slug index order.
        /// </summary>
        int findInsertionPoint(int slugIndex)
        {
            for (int ii = hierarchyOrder.Count - 1; ii >= 0; --ii)
            {
                // Scanning from the end finds the last such entry.
                if (slugs[hierarchyOrder[ii]].Transform.localPosition.z >= slugs[slugIndex].Transform.localPosition.z)
                {
                    return ii + 1;
                }
            }

            return 0;
        }

        /// <summary>
        /// Checks only the count and that z never increases along the list; the indices themselves
        /// are not checked.
        /// </summary>
        bool isHierarchyOrderValid()
        {
            if (hierarchyOrder.Count != slugs.Count)
            {
                return false;
            }

            for (int ii = 1; ii < hierarchyOrder.Count; ++ii)
            {
                // A later entry with a larger z than the one before it breaks the descending
                // order.
                if (slugs[hierarchyOrder[ii-1]].Transform.localPosition.z < slugs[hierarchyOrder[ii]].Transform.localPosition.z)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Insertion sort by descending z, then applied as sibling indices, so the farthest slug
        /// gets index 0 and the current slug, at z -10 by default, gets the highest index.
        /// </summary>
        void sortInHierarchy()
        {
            if (isHierarchyOrderValid())
            {
                return;
            }

            // The rebuild starts empty because findInsertionPoint reads the partial list as it
            // grows.
            hierarchyOrder.Clear();

            for (int slugIndex = 0; slugIndex < slugs.Count; ++slugIndex)
            {
                var insertIndex = findInsertionPoint(slugIndex);
                hierarchyOrder.Insert(insertIndex, slugIndex);
            }

            for (int hierarchyIndex = 0; hierarchyIndex < hierarchyOrder.Count; ++hierarchyIndex)
            {
                var slugIndex = hierarchyOrder[hierarchyIndex];
                // Sibling index 0 is the first child of Content.
                slugs[slugIndex].Transform.SetSiblingIndex(hierarchyIndex);
            }
        }

        /// <summary>
        /// A first click on the current slug is held back; a second click before the delay ends
        /// cancels it and is sent to the slug at once with clickCount 2.
        /// </summary>
        void handleSlugClick(T slug, int index, PointerEventData eventData)
        {
            if (DelayedSingleClickCoroutine == null)
            {
                MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref DelayedSingleClickCoroutine, onSingleClick(index, eventData));
            }
            else
            {
                MonoBehaviourUtil.SafeStopCoroutine(this, ref DelayedSingleClickCoroutine);

                // The second click's event data is marked as a double click before it is
                // forwarded.
                eventData.clickCount = 2;
                (slug as ISlug).OnPointerClick(eventData);
            }
        }

        /// <summary>
        /// Sends the held single click after the double-press window if no second click came.
        /// </summary>
        IEnumerator onSingleClick(int index, PointerEventData eventData)
        {
            yield return new WaitForSeconds(InputNormalizer.DoublePressTimeSensitivity);
            // Cleared first so that the next click starts a new wait.
            DelayedSingleClickCoroutine = null;

            // The list may have changed during the wait, so the index and Interactable are checked
            // again.
            if (Interactable && index >= 0 && index < slugs.Count)
            {
                slugs[index].OnPointerClick(eventData);
            }
        }

        public override void onClick(PointerEventData eventData)
        {
            // Raycasts up to 1000 units from the main camera, so slugs need colliders.
            var hits = Physics.RaycastAll(Camera.main.ScreenPointToRay((Vector3)eventData.position), 1000f);
            var mindist = float.PositiveInfinity;
            T hitSlug = default;
            
            foreach (var hit in hits)
            {
                var slug = hit.transform.GetComponentInParent<T>();

                // Keeps the nearest hit whose object or parent has a T component.
                if (slug != null && hit.distance < mindist)
                {
                    hitSlug = slug;
                    mindist = hit.distance;
                }
            }

            if (hitSlug != null)
            {
                var index = slugs.IndexOf(hitSlug);

                if (index >= 0)
                {
                    // Only the current slug receives clicks; clicking another slug scrolls to it
                    // instead.
                    if (index == Current)
                    {
                        handleSlugClick(hitSlug, index, eventData);
                    }
                    else
                    {
                        scrollTo(index, false);
                    }
                }
            }
        }

        /// <summary>
        /// Turns a slug index into a normalized target and hands it to the base ScrollTo.
        /// </summary>
        void scrollTo(int index, bool immediate)
        {
            if (XDebug.Verify(index >= 0 && index < slugs.Count))
            {
                var scrollTarget = getTargetPosition(index);
                ScrollTo(scrollTarget, immediate);
            }
        }

        public void Select(int index, bool immediate)
        {
            // Only the upper bound is checked here; scrollTo checks both bounds. currentIndex
            // changes later from the scroll position in onScroll.
            if (XDebug.Verify(index < slugs.Count))
            {
                scrollTo(index, immediate);
            }
        }

        float getTargetPosition(int index)
        {

            if (XDebug.Verify(index >= 0 && index < slugs.Count))
            {
                var offset = 0f;
                // Example: slug 3 of 5 gives 3 / 4 = 0.75; a single slug targets 0.5. The result
                // stays within 0..1.
                return slugs.Count > 1 ? XMath.Clamp(offset + (float)index / (float)(slugs.Count - 1), 0f, 1f) : 0.5f;
            }

            return 0f;
        }

        public void SnapTo(int index)
        {
            // Needs positive view and content widths, so it has no effect until resizeContent has
            // succeeded once.
            if (XDebug.Verify(index >= 0 && index < slugs.Count)
                && viewWidth > 0 && contentWidth > 0)
            {
                // Normalize the scroll target
                base.SnapTo(new Vector2(getTargetPosition(index), -1f));
            }
        }

        void getNewEndPosition(RectTransform contentRect, int ii, int center, out Vector3 position, out Quaternion rotation)
        {
            var x = viewWidth / 2f + ii * slugSpacing;

            // The chosen slug returns to its slot facing forward at z 0; the rest move a full view
            // width to their side, back to z 170, and turn 135 degrees away.
            if (ii == center)
            {
                position = new Vector3(x, 0.0f, 0f);
                rotation = Quaternion.Euler(0.0f, 0f, 0.0f);
            }
            else
            {
                if (ii < center)
                {
                    position = new Vector3(x - viewWidth, 0, 170);
                    rotation = Quaternion.Euler(0, -135, 0);
                }
                else
                {
                    position = new Vector3(x + viewWidth, 0, 170);
                    rotation = Quaternion.Euler(0, 135, 0);
                }
            }
        }

        /// <summary>
        /// Neither currentIndex nor sibling order changes; endfn is attached to slug 0 only, so it
        /// runs once and not at all with no slugs.
        /// </summary>
        public void DoNewAnimation(int index, Action endfn)
        {
            XDebug.Log("DoNewAnimation: {0}", index);

            for (int ii = 0; ii < slugs.Count; ++ii)
            {
                var slug = slugs[ii];
                getNewEndPosition(Content, ii, index, out Vector3 position, out Quaternion rotation);
               
                AnimPath.Animate(slug.GameObject, position, rotation, EditAnimationTime,
                                 (ii == 0) ? endfn : null,
                                 slugAnimPathFlags);
            }
        }

        void getCopyEndPosition(RectTransform contentRect, int ii, int center, out Vector3 position, out Quaternion rotation)
        {
            // Position of item relative to the contentRect
            var x = viewWidth / 2f + ii * slugSpacing;

            if (ii == center)
            {
                // The source of a copy slides one spacing left, back and turned, opening its slot.
                position = new Vector3(x-slugSpacing, 0.0f, 170f);
                rotation = Quaternion.Euler(0.0f, -55f, 0.0f);
            }
            else if (ii == center + 1)
            {
                // The copy, inserted directly after its source, moves into the source's slot in
                // front at z -60.
                position = new Vector3(x-slugSpacing, 0.0f, -60f);
                rotation = Quaternion.Euler(0.0f, 0f, 0.0f);
            }
            else
            {
                if (ii < center)
                {
                    position = new Vector3(x-viewWidth, 0, 170);
                    rotation = Quaternion.Euler(0, -135, 0);
                }
                else
                {
                    position = new Vector3(x+viewWidth, 0, 170);
                    rotation = Quaternion.Euler(0, 135, 0);
                }
            }
        }

        /// <summary>
        /// Assumes CopySlug has already inserted the copy at index + 1.
        /// </summary>
        public void DoCopyAnimation(int index, Action endfn)
        {
            for (int ii = 0; ii < slugs.Count; ++ii)
            {
                var slug = slugs[ii];
                getCopyEndPosition(Content, ii, index, out Vector3 position, out Quaternion rotation);

                AnimPath.Animate(slug.GameObject, position, rotation, EditAnimationTime,
                                 (ii == 0) ? endfn : null,
                                 slugAnimPathFlags);
            }
        }

        void getEditEndPosition(RectTransform contentRect, int ii, int center, out Vector3 position, out Quaternion rotation)
        {
            // Position of item relative to the contentRect
            var x = viewWidth / 2f + ii * slugSpacing;

            if (ii == center)
            {
                // The slug being edited stays in its slot, slightly forward at z -10 and facing
                // front.
                position = new Vector3(x, 0.0f, -10f);
                rotation = Quaternion.Euler(0.0f, 0.0f, 0.0f);
            }
            else
            {
                if (ii < center)
                {
                    position = new Vector3(x-viewWidth, 0, 170);
                    rotation = Quaternion.Euler(0, -135, 0);
                }
                else
                {
                    position = new Vector3(x+viewWidth, 0, 170);
                    rotation = Quaternion.Euler(0, 135, 0);
                }
            }
        }

        public void DoEditAnimation(int index, Action endfn)
        {
            for (int ii = 0; ii < slugs.Count; ++ii)
            {
                var slug = slugs[ii];
                getEditEndPosition(Content, ii, index, out Vector3 position, out Quaternion rotation);

                AnimPath.Animate(slug.GameObject, position, rotation, EditAnimationTime,
                                 (ii == 0) ? endfn : null,
                                 slugAnimPathFlags);
            }
        }

        void getDeleteEndPosition(RectTransform contentRect, int ii, int center, out Vector3 position, out Quaternion rotation)
        {
            // Position of item relative to the contentRect
            var x = viewWidth / 2f + ii * slugSpacing;

            if (ii == center)
            {
                // The deleted slug recedes to z 800 and turns 180 degrees about X.
                position = new Vector3(x, 0, 800f);
                rotation = Quaternion.Euler(180f, 0, 0);
            }
            else
            {
                if (ii < center)
                {
                    position = new Vector3(x - viewWidth, 0, 170);
                    rotation = Quaternion.Euler(0, -135, 0);
                }
                else
                {
                    position = new Vector3(x + viewWidth, 0, 170);
                    rotation = Quaternion.Euler(0, 135, 0);
                }
            }
        }

        /// <summary>
        /// Only the first slug's animation calls endfn, once.
        /// </summary>
        public void DoDeleteAnimation(int index, Action endfn)
        {
            for (int ii = 0; ii < slugs.Count; ++ii)
            {
                var slug = slugs[ii];
                getDeleteEndPosition(Content, ii, index, out Vector3 position, out Quaternion rotation);

                Action myEndFn = null;

                if (ii == 0)
                {
                    myEndFn = () => { endfn(); };
                }

                AnimPath.Animate(slug.GameObject, position, rotation, EditAnimationTime, myEndFn, slugAnimPathFlags);
            }
        }

        /// <summary>
        /// Call after the deleted slug has left the list; it restores the normal layout around the
        /// given index.
        /// </summary>
        public void FinishDeleteAnimation(int index, Action endfn)
        {
            // Sets the index directly, without clamping and without changing the scroll position
            // or selection state.
            currentIndex = index;
            resizeContent();

            // With no slugs left no animation runs, so endfn is called at once.
            if (slugs.Count <= 0)
            {
                endfn?.Invoke();
                return;
            }

            for (int ii = 0; ii < slugs.Count; ++ii)
            {
                var slug = slugs[ii];

                // Same layout as onScroll, but animated over EditAnimationTime.
                getPosition(Content, ii, currentIndex, out Vector3 position, out Vector3 scale, out Quaternion rotation);
               
                //  Animate slugs to target scale, rotation and position
                Action myEndFn = null;

                if (ii == 0)
                {
                    myEndFn = () => { endfn?.Invoke(); };
                }

                AnimPath.Animate(slug.GameObject, position, rotation, scale, EditAnimationTime, myEndFn, slugAnimPathFlags);
            }
        }

        /// <summary>
        /// Slugs up to and including the center leave left and turn 45 degrees; later ones leave
        /// right and turn -45 degrees.
        /// </summary>
        void getHideEndPosition(RectTransform contentRect, int ii, int center, out Vector3 position, out Quaternion rotation)
        {
            var angle = Vector3.zero;

            // Position of item relative to the contentRect
            var x = viewWidth / 2f + ii * slugSpacing;

            if (ii <= center)
            {
                position = new Vector3(x - viewWidth, 0f, 170f);
                angle = new Vector3(0f, 45f, 0f);
            }
            else
            {
                position = new Vector3(x + viewWidth, 0f, 170f);
                angle = new Vector3(0f, -45f, 0f);
            }

            rotation = Quaternion.Euler(angle);
        }

        public void DoHideAnimation(float animTime, Action endfn)
        {
            // Stops scroll motion first so that scrolling does not re-lay the slugs out while they
            // leave.
            StopMovement();

            for (int ii = 0; ii < slugs.Count; ++ii)
            {
                var slug = slugs[ii];
                getHideEndPosition(Content, ii, Current, out Vector3 position, out Quaternion rotation);

                AnimPath.Animate(slug.GameObject, position, rotation, animTime,
                                 (ii == 0) ? endfn : null,
                                 slugAnimPathFlags);
            }
        }
    }
}
