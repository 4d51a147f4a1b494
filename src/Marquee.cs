/*
 * Shows queued text messages one at a time over a backing panel. Display appends an item to
 * MessageStack and starts it if nothing is animating. Each item then moves through per-frame phase
 * functions held in updatefn: entry, a hold for Duration, and exit. After the exit, nextItem drops
 * that item and either starts the next one or fades the panel out. The panel fades on its own
 * track through panelUpdatefn, and updateMouseOver dims the whole CanvasGroup while the pointer is
 * over the panel. Update drives all three tracks each frame.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class Marquee : MonoBehaviour
    {
        /// <summary>
        /// How the item on screen arrives: PopIn shows it at once, FadeIn raises its alpha from 0,
        /// and the crawls slide it in from just past the parent's edge.
        /// </summary>
        public enum EntryBehavior
        {
            PopIn,
            FadeIn,
            CrawlFromLeft,
            CrawlFromRight,
        }

        public enum ExitBehavior
        {
            FadeOut,
            CrawlToLeft,
            CrawlToRight,
        }

        private delegate void updatefunc();

		public Image Panel;

		public Canvas Canvas;

		public CanvasGroup CanvasGroup;

		public RectTransform ParentRect;


		public float FadeInAnimationTime = 0.5f;

		public float FadeOutAnimationTime = 0.5f;

		public float CrawlAnimationTime = 1.0f;

		/// <summary>
		/// Fraction of the parent width used as the x position of left-aligned items whose position
		/// is negative; right-aligned items use 1 minus this value.
		/// </summary>
		public float DefaultPosition = 0.15f;

		/// <summary>
		/// CanvasGroup alpha while the pointer is over the panel; it is 1 otherwise.
		/// </summary>
		public float MouseOverAlpha = 0.5f;

		public float MouseOverTransitionTime = 0.33f;

        private Camera mainCamera = null;
        /// <summary>
        /// Camera.main is looked up lazily and cached; Unity's null comparison makes a destroyed
        /// camera be looked up again.
        /// </summary>
        public Camera MainCamera
        {
            get
            {
                if (mainCamera == null) { mainCamera = Camera.main; }
                return mainCamera;
            }
        }

        private Text textComponent;
        private RectTransform myRect;

        /// <summary>
        /// One queued message. A Position below 0 means the x is picked from Alignment. Duration is
        /// the hold between entry and exit, and Cancel sets it to 0 to end the hold early.
        /// </summary>
        private class Item
        {
            public int Id;
            public string Text;
            public TextAnchor Alignment;
            public Color Color;
            public float Position;
            public float Duration;
            public bool AboveOverlay;
            public EntryBehavior EntryBehavior;
            public ExitBehavior ExitBehavior;
            public Item(int id, string text, TextAnchor alignment, Color color, float position, bool aboveOverlay, float duration, EntryBehavior entry, ExitBehavior exit)
            {
                Id = id;
                Text = text;
                Alignment = alignment;
                Color = color;
                AboveOverlay = aboveOverlay;
                Position = position;
                Duration = duration;
                EntryBehavior = entry;
                ExitBehavior = exit;
            }
        }

        /// <summary>
        /// Index 0 is the item on screen; the rest wait in the order Display added them.
        /// </summary>
        private List<Item> MessageStack = new List<Item>();
        public int Count { get { return MessageStack.Count; } }

        /// <summary>
        /// startTime marks when the current item's entry began; subTime marks the start of the
        /// hold, and later the start of the exit.
        /// </summary>
        private float startTime;
        private float subTime;

        /// <summary>
        /// Start and destination local x of the current move; sPos is set to dPos once a crawl-in
        /// lands, so the exit starts from the resting spot.
        /// </summary>
        private float sPos;
        private float dPos;

        /// <summary>
        /// Current message phase; null means idle, which is how Display knows it must start the new
        /// item itself.
        /// </summary>
        private updatefunc updatefn = null;

        /// <summary>
        /// Panel fade step, null when the panel is not animating; panelColor is the panel's color
        /// as set up, and fades scale its alpha.
        /// </summary>
        private updatefunc panelUpdatefn = null;
        private Color panelColor;

        private Color srcColor;
        private Color destColor;

        private float panelTime;

        /// <summary>
        /// Time the current dim or undim transition counts as having started; 0 means no transition
        /// is running.
        /// </summary>
        private float mouseOverTime = 0.0f;
        private bool mouseOver = false;

        int curId = 0;
        private bool started = false;
        private int defaultSortingLayerID;

        /// <summary>
        /// Guarded by started, so Display can run it before Unity does and a second call does
        /// nothing. The canvas sorting layer is remembered here so beginDisplay can restore it for
        /// items that are not above the overlay.
        /// </summary>
        private void Start()
        {
            if(!started)
            {
                started = true;
                if (Canvas != null) { defaultSortingLayerID = Canvas.sortingLayerID; }
                XDebug.Verify(Panel != null);
                panelColor = Panel.color;
                Panel.gameObject.SetActive(false);
                textComponent = GetComponent<Text>();
                XDebug.Verify(textComponent != null);
                myRect = transform.GetComponent<RectTransform>();
                XDebug.Verify(myRect != null);
                XDebug.Verify(ParentRect != null);
            }
        }

        /// <summary>
        /// Returns the new item's id (1, 2, 3, ...) for use with Cancel. The color's alpha is
        /// always replaced by MarqueeTextAlpha from the game database. If a message is already
        /// animating, the new item only waits its turn.
        /// </summary>
        public int Display(string text, TextAnchor alignment, Color color, float duration, bool aboveOverlay = false, float position = -1, EntryBehavior entry = EntryBehavior.FadeIn, ExitBehavior exit = ExitBehavior.FadeOut)
        {
            Start();
            int id = ++curId;
            color.a = Util.GlobalSingleton<GameDatabase>.Instance.uiData.MarqueeTextAlpha;
            MessageStack.Add(new Item(id, text, alignment, color, position, aboveOverlay, duration, entry, exit));
            if (updatefn == null) { beginDisplay(); }
            return id;
        }

        /// <summary>
        /// Ids handed out start at 1, so 0 marks an id that was never set or was already cancelled.
        /// </summary>
        public bool IsIdValid(int id)
        {
            return id > 0;
        }

        /// <summary>
        /// The item on screen is not removed. Its Duration becomes 0, so displayUpdate starts its
        /// exit once the item is in the hold phase; an item still entering finishes entering first.
        /// Queued items are removed outright. The caller's id is set to 0 in every case, including
        /// when nothing matches.
        /// </summary>
        public bool Cancel(ref int id)
        {
            if (XDebug.Verify(IsIdValid(id)))
            {
                // ref parameters cannot be captured by a lambda, so the id is copied to a local
                // first.
                int curId = id;

                var index = MessageStack.FindIndex(item => item.Id == curId);
                if (index == 0)
                {
                    MessageStack[index].Duration = 0.0f;
                    id = 0;
                    return true;
                }
                else if (index > 0)
                {
                    MessageStack.RemoveAt(index);
                    id = 0;
                    return true;
                }
            }
            id = 0;
            return false;
        }

        /// <summary>
        /// Unlike Cancel, a non-positive id returns false without going through XDebug.Verify.
        /// </summary>
        public bool TryCancel(ref int id)
        {
            return IsIdValid(id) && Cancel(ref id);
        }

        /// <summary>
        /// Drops every queued item and shortens the one on screen so it still plays its normal
        /// exit.
        /// </summary>
        public void CancelAll()
        {
            if(MessageStack.Count > 1) { MessageStack.RemoveRange(1, MessageStack.Count - 1); }
            if(MessageStack.Count > 0) { MessageStack[0].Duration = 0.0f; }
        }

        /// <summary>
        /// true starts or resumes the panel fade-in; false starts a fade-out only while the panel
        /// is visible.
        /// </summary>
        private void enable(bool value)
        {
            if (value)
            {
                if (!Panel.gameObject.activeSelf)
                {
                    Panel.gameObject.SetActive(true);
                    Panel.color = new Color(panelColor.r, panelColor.g, panelColor.b, 0);
                    panelTime = Time.time;
                }
                else
                {
                    // The panel is already visible, for example mid fade-out, so panelTime is
                    // back-dated and the fade-in continues from the current alpha. With a target
                    // alpha of 0.8, a current alpha of 0.4 and FadeInAnimationTime 0.5, panelTime
                    // is now minus 0.25, so t starts at 0.5.
                    panelTime = Time.time - (panelColor.a > 0.0f ? Panel.color.a / panelColor.a : 1.0f) * FadeInAnimationTime;
                }
                panelUpdatefn = panelFadeInUpdate;
            }
            else if (!value && Panel.gameObject.activeSelf)
            {
                // panelFadeOutUpdate ramps down from the full target alpha, not from the current
                // one.
                panelTime = Time.time;
                panelUpdatefn = panelFadeOutUpdate;
            }
        }


        /// <summary>
        /// Turns a fraction of the parent width into a local x measured from the parent's center.
        /// With width 1000 and a left alignment at the default 0.15, the result is 150 - 500 =
        /// -350; a centered item gets 0.
        /// </summary>
        private float getPosX(TextAnchor alignment, float position)
        {
            if (position < 0.0f)
            {
                switch (alignment)
                {
                    case TextAnchor.UpperCenter:
                    case TextAnchor.MiddleCenter:
                    case TextAnchor.LowerCenter:
                        position = 0.5f;
                        break;
                    case TextAnchor.UpperRight:
                    case TextAnchor.MiddleRight:
                    case TextAnchor.LowerRight:
                        position = 1.0f - DefaultPosition;
                        break;
                    default:
                        position = DefaultPosition;
                        break;
                }
            }
            return ParentRect.rect.width * position - ParentRect.rect.width / 2.0f;
        }

        /// <summary>
        /// Applies the head item: its text, alignment, resting x and entry start state, then the
        /// canvas layer and camera.
        /// </summary>
        private void beginDisplay()
        {
            if (!XDebug.Verify(MessageStack.Count > 0)) { return; }
            enable(true);
            // Both timers restart here; later phases reset subTime when they hand over.
            startTime = subTime = Time.time;
            Item topIt = MessageStack[0];
            textComponent.text = topIt.Text;
            textComponent.alignment = topIt.Alignment;
            dPos = getPosX(topIt.Alignment, topIt.Position);
            sPos = dPos;
            switch (topIt.EntryBehavior)
            {
                case EntryBehavior.PopIn:
                    srcColor = topIt.Color;
                    destColor = topIt.Color;
                    textComponent.color = srcColor;
                    gameObject.transform.localPosition = new Vector3(dPos, gameObject.transform.localPosition.y, gameObject.transform.localPosition.z);
                    subTime = Time.time;
                    updatefn = displayUpdate;
                    break;
                case EntryBehavior.FadeIn:
                    srcColor = new Color(topIt.Color.r, topIt.Color.g, topIt.Color.b, 0);
                    destColor = topIt.Color;
                    textComponent.color = srcColor;
                    gameObject.transform.localPosition = new Vector3(dPos, gameObject.transform.localPosition.y, gameObject.transform.localPosition.z);
                    updatefn = fadeInUpdate;
                    break;
                case EntryBehavior.CrawlFromLeft:
                    textComponent.color = topIt.Color;
                    // Half the parent width plus half this element's width puts the text just past
                    // the parent's edge. With a parent 1000 wide and text 200 wide this is -600,
                    // and crawling to a resting x of -350 covers 250.
                    sPos = -(ParentRect.rect.width + myRect.rect.width) / 2.0f;
                    gameObject.transform.localPosition = new Vector3(sPos, gameObject.transform.localPosition.y, gameObject.transform.localPosition.z);
                    updatefn = crawlInUpdate;
                    break;
                case EntryBehavior.CrawlFromRight:
                    textComponent.color = topIt.Color;
                    sPos = (ParentRect.rect.width + myRect.rect.width) / 2.0f;
                    gameObject.transform.localPosition = new Vector3(sPos, gameObject.transform.localPosition.y, gameObject.transform.localPosition.z);
                    updatefn = crawlInUpdate;
                    break;
            }

            // The sorting layer is reset first, so a previous above-overlay item does not leave
            // the canvas on that layer.
            if (Canvas != null)
            {
                Camera cam = MainCamera;
                int layer = Layers.Default;
                Canvas.sortingLayerID = defaultSortingLayerID;
                if (topIt.AboveOverlay)
                {
                    Canvas.sortingLayerID = SortingLayers.AboveOverlay;
                    layer = Layers.AboveOverlay;
                    if (XDebug.Verify(OverlayCamera.IsInstantiated))
                    {
                        cam = OverlayCamera.Instance.Camera;
                    }
                }
                if (Canvas.gameObject.layer != layer)
                {
                    CcgUtil.SetLayerRecursively(Canvas.gameObject, layer);
                }
                if (cam != null && Canvas.worldCamera != cam)
                {
                    Canvas.worldCamera = cam;
                }
            }
        }

        private void Update()
        {
            if (updatefn != null) { updatefn(); }
            if (panelUpdatefn != null) { panelUpdatefn(); }
            updateMouseOver();
        }

        /// <summary>
        /// True when the pointer lies within the screen rectangle.
        /// </summary>
        private bool isPointerInside()
        {
            Vector3 mousePos = Input.mousePosition;
            return mousePos.x >= 0.0f && mousePos.x <= Screen.width && mousePos.y >= 0.0f && mousePos.y <= Screen.height;
        }

        private void updateMouseOver()
        {
            if (Application.isFocused)
            {
                if (XDebug.Verify(Panel != null && CanvasGroup != null))
                {
                    bool over = isPointerInside() && RectTransformUtility.RectangleContainsScreenPoint(Panel.transform.GetComponent<RectTransform>(), Input.mousePosition, Camera.main);
                    if (over != mouseOver)
                    {
                        float destAlpha = over ? MouseOverAlpha : 1.0f;
                        // The transition resumes from the current alpha instead of jumping. With
                        // MouseOverAlpha 0.5 and alpha at 0.75 when the pointer enters, ratio is 1
                        // - 0.25/0.5 = 0.5, so the start is back-dated by half of
                        // MouseOverTransitionTime.
                        float ratio = 1.0f - XMath.Abs(destAlpha - CanvasGroup.alpha) / (1.0f - MouseOverAlpha);
                        mouseOverTime = Time.time - ratio * MouseOverTransitionTime;
                        mouseOver = over;
                    }
                    if (mouseOverTime > 0)
                    {
                        float t = XMath.Clamp((Time.time - mouseOverTime) / MouseOverTransitionTime, 0.0f, 1.0f);
                        CanvasGroup.alpha = over ? Mathf.Lerp(1.0f, MouseOverAlpha, t) : Mathf.Lerp(MouseOverAlpha, 1.0f, t);
                        // Marks the transition finished once the target alpha is reached.
                        if (t >= 1.0f) { mouseOverTime = 0.0f; }
                    }
                }
            }
        }

        /// <summary>
        /// A zero animation time makes t equal 1, so the fade finishes in one frame; the alpha is
        /// scaled by the panel's own alpha.
        /// </summary>
        private void panelFadeInUpdate()
        {
            float t = FadeInAnimationTime != 0.0f ? (Time.time - panelTime) / FadeInAnimationTime : 1.0f;
            float alpha = XMath.Lerp(0.0f, 1.0f, t);
            Panel.color = new Color(panelColor.r, panelColor.g, panelColor.b, panelColor.a * alpha);
            if (t >= 1.0f) { panelUpdatefn = null; }
        }

        private void panelFadeOutUpdate()
        {
            float t = FadeOutAnimationTime != 0.0f ? (Time.time - panelTime) / FadeOutAnimationTime : 1.0f;
            float alpha = XMath.Lerp(1.0f, 0.0f, t);
            Panel.color = new Color(panelColor.r, panelColor.g, panelColor.b, panelColor.a * alpha);
            if (t >= 1.0f)
            {
                panelUpdatefn = null;
                // The panel is hidden only after the fade-out ends, so enable(true) during the
                // fade sees it active and resumes from there.
                Panel.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Timed from startTime. When done, subTime restarts so Duration counts from the end of the
        /// fade.
        /// </summary>
        private void fadeInUpdate()
        {
            float t = FadeInAnimationTime != 0.0f ? (Time.time - startTime) / FadeInAnimationTime : 1.0f;
            textComponent.color = Color.Lerp(srcColor, destColor, t);
            if (t >= 1.0f)
            {
                updatefn = displayUpdate;
                subTime = Time.time;
            }
        }

        /// <summary>
        /// Crawl time is the distance as a fraction of the parent width times CrawlAnimationTime,
        /// and at least 0.1 s. For the 250-of-1000 example above with CrawlAnimationTime 1, the
        /// crawl takes 0.25 s.
        /// </summary>
        private void crawlInUpdate()
        {
            float max = XMath.Max(XMath.Abs(dPos - sPos) / ParentRect.rect.width * CrawlAnimationTime, 0.1f);
            float t = (Time.time - startTime) / (max);
            float pos = XMath.Lerp(sPos, dPos, t);
            transform.localPosition = new Vector3(pos, transform.localPosition.y, transform.localPosition.z);
            if (t >= 1.0f)
            {
                updatefn = displayUpdate;
                sPos = dPos;
                subTime = Time.time;
            }
        }
        /// <summary>
        /// Hold phase: once Duration has passed since subTime, this picks the exit and restarts
        /// subTime for it. A Duration of 0 exits on the first frame of the hold.
        /// </summary>
        private void displayUpdate()
        {
            if (!XDebug.Verify(MessageStack.Count > 0)) { return; }
            Item topIt = MessageStack[0];
            if (Time.time - subTime >= topIt.Duration)
            {
                subTime = Time.time;
                switch (topIt.ExitBehavior)
                {
                    case ExitBehavior.FadeOut:
                        updatefn = fadeOutUpdate;
                        break;
                    case ExitBehavior.CrawlToLeft:
                        dPos = -(ParentRect.rect.width + myRect.rect.width) / 2.0f;
                        updatefn = crawlOutUpdate;
                        break;
                    case ExitBehavior.CrawlToRight:
                        dPos = (ParentRect.rect.width + myRect.rect.width) / 2.0f;
                        updatefn = crawlOutUpdate;
                        break;
                    default:
                        XDebug.Verify(false);
                        break;
                }
            }
        }
        /// <summary>
        /// Keeps the current RGB and lowers alpha from 1 to 0 over FadeOutAnimationTime, then
        /// advances.
        /// </summary>
        private void fadeOutUpdate()
        {
            float t = FadeOutAnimationTime != 0.0f ? (Time.time - subTime) / FadeOutAnimationTime : 1.0f;
            float curAlpha = XMath.Lerp(1.0f, 0.0f, t);
            textComponent.color = new Color(textComponent.color.r, textComponent.color.g, textComponent.color.b, curAlpha);
            if (t >= 1.0f)
            {
                nextItem();
            }
        }

        /// <summary>
        /// Same timing rule as crawlInUpdate, moving from the resting x to just past the chosen
        /// edge.
        /// </summary>
        private void crawlOutUpdate()
        {
            float max = XMath.Max(XMath.Abs(dPos - sPos) / ParentRect.rect.width * CrawlAnimationTime, 0.1f);
            float t = (Time.time - subTime) / (max);
            float curPos = XMath.Lerp(sPos, dPos, t);
            transform.localPosition = new Vector3(curPos, transform.localPosition.y, transform.localPosition.z);
            if (t >= 1.0f)
            {
                nextItem();
            }
        }

        /// <summary>
        /// Removing index 0 is what ends the item. If more items remain, the next one starts at
        /// once; otherwise the marquee goes idle and the panel fades out.
        /// </summary>
        private void nextItem()
        {
            if (!XDebug.Verify(MessageStack.Count > 0)) { return; }
            MessageStack.RemoveAt(0);
            if (MessageStack.Count > 0)
            {
                beginDisplay();
            }
            else
            {
                updatefn = null;
                enable(false);
            }
        }
    }
}
