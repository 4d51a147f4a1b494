using TMPro;
using UnityEngine;
using UnityEngine.UI;
using BrisaTec;
using UnityEngine.UI.Extensions;

namespace BrisaTec.Ccg
{
  /// <summary>
  /// Code for lines that appear from backers or benefactors when
  /// the player reveal an option.
  /// </summary>
  [ExecuteInEditMode]
  public class TextDialogLine : MonoBehaviour
  {
    /// <summary>
    /// Get or set target location.
    /// </summary>
    public Vector2 TargetPosition
    {
      // Reads the stored value only; the tail is not recomputed here, so a freshly set target
      // waits for the next Update to be drawn.
      get { return targetPosition; }
      set
      {
        // Only marks the lines dirty; the tail is recomputed on the next Update, not here.
        targetPosition = value;
        dirtyLines = true;
      }
    }

    /// <summary>
    /// Multiplier of distance to target location for tail length.
    /// </summary>
    public float MulTailLength = 1.5f;

    /// <summary>
    /// Tint color for regular color.
    /// </summary>
    public Color Color = Color.white;

    /// <summary>
    /// Tint color for glow color.
    /// </summary>
    public Color ColorGlow = Color.white;

    /// <summary>
    /// Target location.
    /// </summary>
    [SerializeField]
    Vector2 targetPosition;

    /// <summary>
    /// Line container game object. This is not
    /// the current object.
    /// </summary>
    public GameObject LineContainer;

    /// <summary>
    /// Terminator tail. Gets placed facing current target position.
    /// </summary>
    public RectTransform Tail;

    /// <summary>
    /// Get or set the text. The set operation would update
    /// any text components on current object.
    /// </summary>
    public string Text
    {
      get { return _Text; }
      set
      {
        // Setting the text pushes it straight to the child text component, so order against
        // LocalizeText does not matter: the last setter applies both.
        _Text = value;
        refreshText();
      }
    }

    /// <summary>
    /// Get or set whether to pass text through Localization.
    /// The set operation would update any text components on
    /// current object.
    /// </summary>
    public bool LocalizeText
    {
      get { return _LocalizeText; }
      set
      {
        _LocalizeText = value;
        refreshText();
      }
    }

    /// <summary>
    /// Text of current dialog.
    /// </summary>
    [SerializeField, TextArea(3,10)]
    string _Text;

    /// <summary>
    /// Whether to pass text through Localization.
    /// </summary>
    [SerializeField]
    bool _LocalizeText;

    /// <summary>
    /// Distance to increase the tail length, in addition to tail vector.
    /// </summary>
    public float AddTailLength;

    /// <summary>
    /// List of tinted game objects. Colors are applied in editor and in runtime.
    /// </summary>
    public Graphic[] TintedObjects;

    /// <summary>
    /// List of glow tinted game objects. Colors are applied in editor and in run time.
    /// </summary>
    public Graphic[] GlowTintedObjects;

    /// <summary>
    /// Anchor type per Ui icon location.
    /// </summary>
    public StoryData.AnchorType Anchor;

    /// <summary>
    /// Apply the current text to the child text component.
    /// </summary>
    void refreshText()
    {
      // An empty or null key is passed through as is rather than looked up, so a blank line never
      // goes to Localization.
      var text = LocalizeText && !string.IsNullOrEmpty(_Text) ? Localization.Get(_Text) : _Text;

      // Only the first text component found among the children is updated; others keep their old
      // text.
      var tmp = this.gameObject.GetComponentInChildren<TextMeshProUGUI>();
      if (tmp != null)
        tmp.text = text;
    }

    /// <summary>
    /// Start up.
    /// </summary>
    void Start()
    {
      XDebug.Verify(LineContainer != null);
      XDebug.Verify(Tail != null);

      // Cache and prepare the text rectangle.
      textTransform = GetComponent<RectTransform>();
      XDebug.Verify(textTransform != null);

      // Colors are applied once at Start, so later changes to Color or ColorGlow are not shown
      // until the object starts again.
      foreach (var tintedObject in TintedObjects)
      {
        if (tintedObject is UIParticleSystem)
        {
          var ps = tintedObject.GetComponent<ParticleSystem>();
          if (ps != null)
          {
            var psMain = ps.main;
            psMain.startColor = Color;

            var psColorBySpeed = ps.colorBySpeed;
            if(psColorBySpeed.enabled)
            {
              // Particle system modules are handles onto the system, so writing through these
              // local copies changes the live particles.
              var colorBySpeed = ps.colorBySpeed;
              var colors = colorBySpeed.color;

              // Alpha is kept from each existing gradient color, so only the hue follows the tint;
              // the upper end takes the glow color.
              colors.color = new Color(Color.r, Color.g, Color.b, colors.color.a);
              colors.colorMin = new Color(Color.r, Color.g, Color.b, colors.colorMin.a);
              colors.colorMax = new Color(ColorGlow.r, ColorGlow.g, ColorGlow.b, colors.colorMax.a);
              colorBySpeed.color = colors;
            }

          }
          
        }
        else if (tintedObject is Image)
          ((Image)tintedObject).color = Color;
      }

      // Only Image glow targets are tinted; other Graphic kinds in this list are left unchanged.
      foreach (var glowTintedObject in GlowTintedObjects)
      {
        if (glowTintedObject is Image)
          ((Image)glowTintedObject).color = ColorGlow;
      }

      // Forces a first layout even if no target was ever set, so the tail starts aimed rather than
      // at its prefab rotation.
      dirtyLines = true;
      refreshLines();
    }

    /// <summary>
    /// Set line container active.
    /// </summary>
    void OnEnable()
    {
      // The line container is a separate object, so it is shown and hidden by hand to follow this
      // component's enabled state.
      LineContainer.gameObject.SetActive(true);
    }

    /// <summary>
    /// Set line container inactive.
    /// </summary>
    void OnDisable()
    {
      LineContainer.gameObject.SetActive(false);
    }

    /// <summary>
    /// Reasonable performance is expected, any decisions
    /// that can render this expectation useless will be considered bad.
    /// Code should be careful to not to assert when performance is
    /// effected, as this would mean potentially locking up the game.
    /// 
    /// Don't call this for each frame. This is expensive. It does a bit
    /// of math with a 4 item array and a few function calls.
    /// It could be totally optimized, but the utility is currently nil to
    /// call this each frame, so we shouldn't. Thus the dirty flag.
    /// </summary>
    void refreshLines()
    {
      // Tail is checked again because refreshLines runs from Start as well as from Update.
      if (!XDebug.Verify(Tail != null)) return;

      // Get ui canvas camera.
      if (canvasCamera == null)
      {
        // The camera is looked up once and cached; if no canvas is found, every later call looks
        // again and draws nothing.
        var canvas = GetComponentInParent<Canvas>();
        if (XDebug.Verify(canvas != null))
          this.canvasCamera = canvas.worldCamera;
      }

      // Canvas camera needed for line calculation.
      if (canvasCamera != null)
      {
        // Get text corners in text coordinates.
        textTransform.GetLocalCorners(localCorners);

        // Get self coordinates.
        var selfCoords = textTransform.parent.GetComponent<RectTransform>();

        // Transform target position to rect coordinates.
        var targetWorldCoords = selfCoords.TransformPoint(targetPosition);
        // Both points go through screen space and back into the parent rectangle, so target and
        // text are compared in one frame even when scales differ.
        var targetScreenPoint = (Vector2)canvasCamera.WorldToScreenPoint(targetWorldCoords);
        Vector2 targetRectLocalPoint;
        RectTransformUtility.ScreenPointToLocalPointInRectangle(selfCoords, targetScreenPoint, canvasCamera, out targetRectLocalPoint);

        // Transform text local point, to recto coordiantes.
        var textWorldCoords = textTransform.position;
        var textScreenPoint = (Vector2)canvasCamera.WorldToScreenPoint(textWorldCoords);
        Vector2 textRectLocalPoint;
        RectTransformUtility.ScreenPointToLocalPointInRectangle(selfCoords, textScreenPoint, canvasCamera, out textRectLocalPoint);

        // If the target is to the right, flip it.
        bool flipX, flipY;
        // A fixed anchor forces the mirroring; None picks it from where the target sits relative
        // to the text, e.g. a target up and to the right flips both axes.
        switch (Anchor)
        {
          case StoryData.AnchorType.TopLeft:
            flipX = false;
            flipY = true;
            break;
          case StoryData.AnchorType.TopRight:
            flipX = true;
            flipY = true;
            break;
          case StoryData.AnchorType.BottomLeft:
            flipX = false;
            flipY = false;
            break;
          case StoryData.AnchorType.BottomRight:
            flipX = true;
            flipY = false;
            break;
          case StoryData.AnchorType.None:
          default:
            flipX = targetRectLocalPoint.x > textRectLocalPoint.x;
            flipY = targetRectLocalPoint.y > textRectLocalPoint.y;
            break;
        }
        // Mirroring is done by negative scale on the container, keeping its z scale as authored.
        LineContainer.transform.localScale = new Vector3(flipX ? -1 : 1, flipY ? -1 : 1, LineContainer.transform.localScale.z);

        // Transform source local point to rect coordinates.
        var sourcePoint = (Vector2)localCorners[0];
        // The tail's root is the text's bottom-left corner shifted by the tail's anchored
        // position, mirrored the same way as the container.
        sourcePoint += Tail.anchoredPosition;
        if (flipX)
          sourcePoint.x *= -1;
        if (flipY)
          sourcePoint.y *= -1;
        var sourceCanvasPoint = textTransform.TransformPoint(sourcePoint);
        var sourceScreenPoint = (Vector2)canvasCamera.WorldToScreenPoint(sourceCanvasPoint);
        Vector2 sourceRectLocalPoint;
        RectTransformUtility.ScreenPointToLocalPointInRectangle(selfCoords, sourceScreenPoint, canvasCamera, out sourceRectLocalPoint);

        // Get 2D-vector between source point and target point.
        var relPositionAbs = sourceRectLocalPoint - targetRectLocalPoint;
        // The vector is mirrored back into the container's unflipped frame before taking the
        // angle, since the container's scale flips it again on screen.
        var relPosition2DAbs = relPositionAbs;
        if (flipX) relPosition2DAbs.x *= -1;
        if (flipY) relPosition2DAbs.y *= -1;

        // Set tail anchored position.
        var rad = Mathf.Atan2(relPosition2DAbs.y, relPosition2DAbs.x);
        var deg = rad * Mathf.Rad2Deg;
        Tail.localRotation = Quaternion.Euler(0, 0, deg);
        // Length grows with distance: with MulTailLength 1.5 and AddTailLength 10, a 100 unit gap
        // gives a tail 160 units long. Height is left as authored.
        Tail.sizeDelta = new Vector2(relPositionAbs.magnitude * MulTailLength + AddTailLength, Tail.sizeDelta.y);
      }
    }

    /// <summary>
    /// Refresh the lines while they are flagged dirty.
    /// </summary>
    void Update()
    {
      // dirtyLines is never cleared here, so once set the tail is recomputed every frame.
      if (dirtyLines && Tail != null)
        refreshLines();
    }

    /// <summary>
    /// If stuff moves, this should be true for the next frame.
    /// We don't expect that to happen normally though.
    /// </summary>
    bool dirtyLines;

    /// <summary>
    /// Canvas' camera. Cached.
    /// </summary>
    Camera canvasCamera;

    /// <summary>
    /// Text transform. Cached.
    /// </summary>
    RectTransform textTransform;

    /// <summary>
    /// Cached array to reduce garbage.
    /// </summary>
    Vector3[] localCorners = new Vector3[4];
  }
}
