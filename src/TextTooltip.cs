/*
 * Shows a text over a padded nine-slice background and fades both together through two LerpToggle
 * components. Init runs once, from Start or earlier from a caller. It caches both toggles, reads
 * the text's current alignment and positions the text and background. Setting LocalizedText
 * measures the text again, resizes the background and repositions both. Changing Alignment only
 * repositions. OnFade subscriptions go to the text toggle's completion event, which Destroy clears
 * before destroying the object.
 */
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg {
    public class TextTooltip : MonoBehaviour {
        public TypogenicText TypogenicText;
        public NineSliceMesh Background;

        public float BackgroundPadding;

        // Events
        public event System.EventHandler<LerpCompleteArgs> OnFade {
            // Subscribing before Init would use a TypogenicLerp that is still null.
            add { TypogenicLerp.OnLerpComplete += value; }
            remove { TypogenicLerp.OnLerpComplete -= value; }
        }

        // Private fields
        private LerpToggle BackgroundLerp;
        private LerpToggle TypogenicLerp;

        private bool initialized;

        private TTextAlignment alignment;

        // ----------------------------- MonoBehaviour methods ----------------------------- //
        private void Start() {
            Init();
        }

        // ----------------------------- Public methods ----------------------------- //
        public void Init() {
            // The guard lets a caller run Init before Start without Start running it a second
            // time.
            if (!initialized) {
                BackgroundLerp = Background.gameObject.GetComponent<LerpToggleMesh>();
                TypogenicLerp = TypogenicText.GetComponent<LerpToggleTypogenic>();
                // Stores the starting alignment so the Alignment setter's equality check compares
                // against what the text actually uses.
                alignment = TypogenicText.Alignment;
                // Positions the text and background but does not resize the background;
                // LocalizedText or RefreshVisuals does that.
                onAlignmentChanged();

                initialized = true;
            }
        }

        public void FadeIn() {
            // Both toggles are switched together so text and background fade as one.
            TypogenicLerp.IsOn = true;
            BackgroundLerp.IsOn = true;
        }

        public void FadeOut() {
            TypogenicLerp.IsOn = false;
            BackgroundLerp.IsOn = false;
        }

        public void RefreshVisuals() {
            float textWidth, textHeight;
            BrisaTec.Util.TypogenicExt.ComputeTypogenicTextSize(TypogenicText, out textWidth, out textHeight);
            updateTextPosition(textHeight, textWidth);
            updateBackgroundSize(textHeight, textWidth);
        }

        // ----------------------------- Public properties ----------------------------- //
        public string LocalizedText {
            get { return TypogenicText.Text; }
            set {
                TypogenicText.Text = value;
                RefreshVisuals();
            }
        }

        public TTextAlignment Alignment {
            get {
                return alignment;
            }
            set {
                // Setting the same alignment again does no measuring or moving.
                if (alignment != value) {
                    alignment = value;
                    onAlignmentChanged();
                }
            }
        }

        // ----------------------------- Private methods ----------------------------- //
        public void Destroy() {
            // Completion subscribers added through OnFade are removed before the object goes away.
            TypogenicLerp.ClearOnLerpComplete();
            // With a GameObject argument this call resolves to UnityEngine.Object.Destroy, not to
            // this parameterless method.
            Destroy(gameObject);
        }

        private void updateTextPosition(float textWidth, float textHeight) {
            // Left and Right offset the text inward by the padding, Center keeps x at 0, and y is
            // half the height argument. Any other alignment value leaves the position unchanged.
            switch (alignment) {
                case TTextAlignment.Left:
                    TypogenicText.transform.localPosition = new Vector3(BackgroundPadding, textHeight / 2f, 0);
                    break;
                case TTextAlignment.Center:
                    TypogenicText.transform.localPosition = new Vector3(0f, textHeight / 2f, 0);
                    break;
                case TTextAlignment.Right:
                    TypogenicText.transform.localPosition = new Vector3(-BackgroundPadding, textHeight / 2f, 0);
                    break;
            }
        }

        /// <summary>
        /// Measures the current text and positions the background without resizing it.
        /// </summary>
        private void updateBackgroundPosition() {
            float textWidth, textHeight;
            BrisaTec.Util.TypogenicExt.ComputeTypogenicTextSize(TypogenicText, out textWidth, out textHeight);
            updateBackgroundPosition(textHeight, textWidth);
        }

        private void updateBackgroundPosition(float textWidth, float textHeight) {
            // With padding 0.1 and a height argument of 0.5, y is -0.35, so the background's
            // origin sits one padding below the text's lower half.
            var y = -textHeight / 2f - BackgroundPadding;

            switch (alignment) {
                case TTextAlignment.Left:
                    Background.transform.localPosition = new Vector3(0, y, 0);
                    break;
                case TTextAlignment.Center:
                    // With a width argument of 2 and padding 0.1, Center gives x = -1.1 and Right
                    // gives x = -2.2, so the background's left edge sits one padding outside the
                    // text.
                    Background.transform.localPosition = new Vector3(-textWidth / 2f - BackgroundPadding, y, 0);
                    break;
                case TTextAlignment.Right:
                    Background.transform.localPosition = new Vector3(-textWidth - BackgroundPadding * 2, y, 0);
                    break;
            }
        }

        private void updateBackgroundSize(float textWidth, float textHeight) {
            // With a width argument of 3 and padding 0.25, the background becomes 3.5 wide.
            Background.Width = textWidth + BackgroundPadding * 2f;
            Background.Height = textHeight + BackgroundPadding * 2f;
            Background.CreateMesh();

            // Repositioning has to follow the resize, because the Center and Right offsets depend
            // on the size just applied.
            updateBackgroundPosition(textWidth, textHeight);
        }

        private void onAlignmentChanged() {
            TypogenicText.Alignment = alignment;
            float textWidth, textHeight;
            BrisaTec.Util.TypogenicExt.ComputeTypogenicTextSize(TypogenicText, out textWidth, out textHeight);
            updateTextPosition(textHeight, textWidth);
            updateBackgroundPosition(textHeight, textWidth);
        }
    }
}
