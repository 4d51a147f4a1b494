/*
 * Works out a world position, rotation and scale for an effect from a configured anchor kind, and
 * can apply them to a transform. ResolveToTransform calls Resolve, which asks getRefPosition for
 * the anchor: source and target kinds read pose values stored in the effect parameters, and the
 * other kinds go through getRefTransform, which finds a scene transform via players, creatures,
 * the top bar, mana bar sockets or lanes. Resolve caches each successful anchor pose in the struct
 * and reuses it when a later lookup fails. It then applies reference rotation, scale, projection
 * onto the board or a plane, and the offset, in that order.
 */
using System;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;

#pragma warning disable 618

namespace BrisaTec.Ccg {
  [System.Serializable]
  public struct FxPosition {
    /// <summary>
    /// Every field is assigned, as a C# struct constructor requires. The defaults are a global
    /// offset frame, no copied rotation or scale, no raycasts, a forward plane normal and an empty
    /// pose cache.
    /// </summary>
    public FxPosition (Type type) {
      FxPositionType = type;
      TransformInPrefab = null;
      PositionOffset = Vector3.zero;
      PositionOffsetFrame = ReferenceFrame.Global;
      RelativeToArtFrame = false;

      UseReferenceRotation = false;
      PostReferenceRotation = Vector3.zero;

      UseReferenceScale = false;
      UseReferenceScaleAbsoluteValue = false;

      hasLast = false;
      lastPosition = Vector3.zero;
      lastEulerAngles = Vector3.zero;
      lastScale = Vector3.one;

      RaycastToBoard = false;

      RaycastToPlane = false;
      RaycastToPlaneNormal = Vector3.forward;
      RaycastToTargetType = Type.FxSource;
    }

    /// <summary>
    /// FxSource, FxTarget, FxSourceInitial and FxTargetInitial read stored pose values in
    /// getRefPosition; every other kind is resolved to a scene transform by getRefTransform. Unity
    /// serializes enum fields as integers, so inserting a member before existing ones shifts the
    /// values already saved in assets.
    /// </summary>
    public enum Type {
      FxSource,
      FxSourceSide,
      FxTarget,
      FxTargetSide,
      MidBoard,
      TransformInPrefab,
      FxSourceEnemySide,
      FxTargetEnemySide,
      FxSourceLibrary,
      FxTargetLibrary,
      FxSourceManaBarEmber,
      FxTargetManaBarEmber,
      FxSourceGraveyard,
      FxTargetGraveyard,
      FxSourceManaCount,
      FxTargetManaCount,
      FxSourcePortrait,
      FxTargetPortrait,
      FxSourceAttackNumber,
      FxTargetAttackNumber,
      FxSourceHealthNumber,
      FxTargetHealthNumber,
      FxSourceInitial,
      FxTargetInitial,
      TopBarPacks,
      TopBarEssence,
      TopBarGold,
      TopBarMythril,
      FxSourcePower,
      FxSourceSideCenter,
      FxTargetSideCenter,
      FxSourceEnemySideCenter,
      FxTargetEnemySideCenter,
      FxSourcePath,
      FxTargetPath,
      FxSourceBurnGemSocket,
      FxTargetBurnGemSocket,
      FxSourceLane,
      FxTargetLane
    };

    /// <summary>
    /// Global adds PositionOffset as it is; Local first rotates it by the resolved euler angles.
    /// </summary>
    public enum ReferenceFrame {
      Global,
      Local
    };

    public Type FxPositionType;
    /// <summary>
    /// Read only when FxPositionType is TransformInPrefab.
    /// </summary>
    public Transform TransformInPrefab;
    public Vector3 PositionOffset;
    public ReferenceFrame PositionOffsetFrame;
    /// <summary>
    /// Only affects the four stored-pose kinds, because only they set an entity to measure against.
    /// </summary>
    public bool RelativeToArtFrame;

    public bool UseReferenceRotation;
    /// <summary>
    /// Composed after the reference rotation, so it turns in the reference's local frame. It is
    /// ignored unless UseReferenceRotation is set.
    /// </summary>
    public Vector3 PostReferenceRotation;

    public bool UseReferenceScale;
    /// <summary>
    /// Takes the absolute value of each computed local scale component, so a negative reference or
    /// parent scale does not mirror the effect.
    /// </summary>
    public bool UseReferenceScaleAbsoluteValue;

    /// <summary>
    /// Pose cache: filled by every successful anchor lookup in Resolve and returned when a later
    /// lookup fails. Because this is a struct, the cache lives in whichever copy Resolve is called
    /// on.
    /// </summary>
    private bool hasLast;
    private Vector3 lastPosition, lastEulerAngles, lastScale;

    /// <summary>
    /// Slides the point along the camera ray onto the y = 0 plane, so it keeps its screen spot but
    /// lies on the board.
    /// </summary>
    public bool RaycastToBoard;

    /// <summary>
    /// Same as RaycastToBoard, but the plane passes through the anchor of RaycastToTargetType and
    /// has RaycastToPlaneNormal as its normal.
    /// </summary>
    public bool RaycastToPlane;
    public Vector3 RaycastToPlaneNormal;
    public Type RaycastToTargetType;

    /// <summary>
    /// Returns false and leaves the transform untouched when Resolve fails. Rotation is written
    /// only when UseReferenceRotation is set, and scale only when a scale flag is set.
    /// </summary>
    public bool ResolveToTransform (FxRoot fxRoot, Transform transform) {
      Vector3 position, eulerAngles, scale;
      if (!Resolve(fxRoot, out position, out eulerAngles, out scale)) {
        return false;
      }

      transform.position = position;
      if (UseReferenceRotation) {
        transform.eulerAngles = eulerAngles;
      }

      if (UseReferenceScale || UseReferenceScaleAbsoluteValue) {
        // Resetting localScale first makes lossyScale equal the parent chain's scale, and dividing
        // the wanted world scale by it gives the local scale. Example: a wanted scale of (2,2,2)
        // under a parent of (4,1,1) gives (0.5,2,2).
        transform.localScale = Vector3.one;
        var transformLossyScale = transform.lossyScale;
        var localScale = new Vector3(scale.x / transformLossyScale.x,
          scale.y / transformLossyScale.y, scale.z / transformLossyScale.z);

        if (UseReferenceScaleAbsoluteValue) {
          localScale = new Vector3(Mathf.Abs(localScale.x),
            Mathf.Abs(localScale.y), Mathf.Abs(localScale.z));
        }

        transform.localScale = localScale;
      }

      return true;
    }

    /// <summary>
    /// The outputs are the final pose after rotation, scale, raycasts and offset. It returns false
    /// only when the anchor fails and nothing is cached yet.
    /// </summary>
    public bool Resolve (FxRoot fxRoot, out Vector3 position, out Vector3 eulerAngles, out Vector3 scale) {
      if (getRefPosition(fxRoot.FxParams, FxPositionType, out position, out eulerAngles, out scale)) {
        lastPosition = position;
        lastEulerAngles = eulerAngles;
        lastScale = scale;
        hasLast = true;
      } else {
        // A failed lookup falls back to the last good pose, so an effect can keep its place after
        // its anchor has gone.
        if (hasLast) {
          position = lastPosition;
          eulerAngles = lastEulerAngles;
          scale = lastScale;
        } else {
          // With nothing cached, the outputs keep getRefPosition's defaults of zero position, zero
          // rotation and unit scale.
          XDebug.LogError("Error resolving FxPosition type {0} in {1}", FxPositionType, fxRoot.name);
          return false;
        }
      }

      // The rotation output is zero unless UseReferenceRotation is set. That means a Local offset
      // frame acts like Global when rotation is off. lastEulerAngles holds either the fresh or the
      // cached value here.
      eulerAngles = Vector3.zero;
      if (UseReferenceRotation) {
        eulerAngles = (Quaternion.Euler(lastEulerAngles)*Quaternion.Euler(PostReferenceRotation)).eulerAngles;
      }

      if (!UseReferenceScale && !UseReferenceScaleAbsoluteValue) {
        scale = Vector3.one;
      }

      // If the ray runs parallel to the board or points away from it, Raycast returns false and
      // the position stays as it was.
      if (RaycastToBoard) {
        Camera camera = Camera.main;
        Vector3 screenPos = camera.WorldToScreenPoint(position);
        Ray mouseRay = camera.ScreenPointToRay(screenPos);
        Plane boardPlane = new Plane(Vector3.up, 0);
        float rayDistance;
        if (boardPlane.Raycast(mouseRay, out rayDistance)) {
          position = mouseRay.GetPoint(rayDistance);
        }
      }

      // The plane anchor lookup does not touch the pose cache. If it fails, the position is left
      // unprojected and an error is logged.
      if (RaycastToPlane) {
        Camera camera = Camera.main;
        Vector3 screenPos = camera.WorldToScreenPoint(position);
        Ray mouseRay = camera.ScreenPointToRay(screenPos);

        Vector3 planePositionAnchor, planeEulerAngles, planeScale;
        if (getRefPosition(fxRoot.FxParams, RaycastToTargetType, out planePositionAnchor, out planeEulerAngles, out planeScale)) {
          Plane currentPlane = new Plane(RaycastToPlaneNormal, planePositionAnchor);
          float rayDistance;
          if (currentPlane.Raycast(mouseRay, out rayDistance)) {
            position = mouseRay.GetPoint(rayDistance);
          }
        } else {
          XDebug.LogError ("Failed to get raycast plane target from: {0}", RaycastToTargetType);
        }
      }

      // The offset is added after projection, so a nonzero offset can move the point off the board
      // or plane again.
      if (PositionOffsetFrame == ReferenceFrame.Global) {
        position = position + PositionOffset;
      } else {
        position = position + Quaternion.Euler(eulerAngles)*PositionOffset;
      }

      return true;
    }

    /// <summary>
    /// Gets the position, eulerAngles, and scale of the given type of transform.
    /// </summary>
    /// <param name="fxParams"></param>
    /// <param name="type"></param>
    /// <param name="position"></param>
    /// <param name="eulerAngles"></param>
    /// <param name="scale"></param>
    /// <returns>True if transform could be calculated, false otherwise.</returns>
    private bool getRefPosition (FxParams fxParams, Type type, out Vector3 position, out Vector3 eulerAngles, out Vector3 scale) {
      // These defaults are what the caller sees when false is returned.
      position = eulerAngles = Vector3.zero;
      scale = Vector3.one;

      // Stays null for transform-based kinds. Those return from the default branch before the
      // art-frame step is reached.
      Entity relativeTo = null;

      switch (type) {
      case Type.FxSource:
        relativeTo = fxParams.Source.Entity;
        position = fxParams.Source.Position;
        eulerAngles = fxParams.Source.EulerAngles;
        scale = fxParams.Source.Scale;
        break;

      case Type.FxSourceInitial:
        relativeTo = fxParams.Source.Entity;
        position = fxParams.Source.InitialPosition;
        eulerAngles = fxParams.Source.InitialEulerAngles;
        scale = fxParams.Source.InitialScale;
        break;

      case Type.FxTarget:
        relativeTo = fxParams.Target.Entity;
        position = fxParams.Target.Position;
        eulerAngles = fxParams.Target.EulerAngles;
        scale = fxParams.Target.Scale;
        break;

      case Type.FxTargetInitial:
        relativeTo = fxParams.Target.Entity;
        position = fxParams.Target.InitialPosition;
        eulerAngles = fxParams.Target.InitialEulerAngles;
        scale = fxParams.Target.InitialScale;
        break;

      // The transform route returns straight away and skips the art-frame step; the warnOnFail
      // result is not used here.
      default: {
        bool warnOnFail;
        var refTransform = getRefTransform(fxParams, type, out warnOnFail);
        // Unity's bool conversion treats destroyed transforms as missing, as well as null ones.
        if (!refTransform) {
          return false;
        }

        position = refTransform.position;
        eulerAngles = refTransform.eulerAngles;
        scale = refTransform.lossyScale;
        return true;
      }
    }

      // This replaces the position with a point on the entity's art renderer and does not add to
      // the stored position.
      if (RelativeToArtFrame && relativeTo != null) {
        Renderer artRenderer;
        // Each supported entity kind exposes its art renderer differently. Any other kind gets
        // null and a warning below.
        if (relativeTo is LaneEnchantment) {
          artRenderer = ((LaneEnchantment)relativeTo).art;
        }
        else if (relativeTo is Creature) {
          artRenderer = ((Creature)relativeTo).art;
        }
        else if (relativeTo is BaseCard) {
          artRenderer = ((BaseCard)relativeTo).artMesh;
        }
        else if(relativeTo is PlayerModifier) {
          artRenderer = ((PlayerModifier)relativeTo).Art.GetComponent<Renderer>();
        }
        else {
          artRenderer = null;
        }
          
        // The offset is the negated texture offset divided by the tiling. For example, an offset
        // of (0.25,0) with a tiling of (0.5,1) gives the local point (-0.5,0,0), which is then
        // moved into world space by the renderer's transform. When no renderer is found, the
        // stored position is kept.
        if (artRenderer == null) {
          XDebug.LogWarning("FxPosition relative to art frame for entity type {0} not supported.", relativeTo.GetType());
        } else {
          //compute the art offset in entity local space
          //mainTexture offset is inverted (negative is to the right / positive is to the left)
          var mainTextureOffset = artRenderer.material.mainTextureOffset;

          //divide by the tiling to get proper frame of reference
          var mainTextureTiling = artRenderer.material.mainTextureScale;

          //use the mainTextureOffset as the change in offset to offset the position
          var artLocalPositionOffset = new Vector3(
                                          -mainTextureOffset.x / mainTextureTiling.x,
                                          -mainTextureOffset.y / mainTextureTiling.y,
                                          0
                                        );
          //to world space to offset the position
          position = artRenderer.transform.TransformPoint(artLocalPositionOffset);
        }
        
      }

      // Still true when the art renderer was missing, because the stored pose remains usable.
      return true;
    }

    /// <summary>
    /// First picks the player for player-part kinds and the creature for number kinds, then a final
    /// switch maps the kind to a transform. It returns null when any link in the chain is missing.
    /// warnOnFail becomes false for a missing or removed creature and for lanes.
    /// </summary>
    private Transform getRefTransform (FxParams fxParams, Type type, out bool warnOnFail) {
      warnOnFail = true;

      // Remains null for kinds outside the two player lists, and the player-part cases below test
      // for that.
      Player player = null;
      switch (type) {
      case Type.FxSourceLibrary:
      case Type.FxSourceManaBarEmber:
      case Type.FxSourceGraveyard:
      case Type.FxSourceManaCount:
      case Type.FxSourcePortrait:
      // Power exists only on the source side; there is no target counterpart.
      case Type.FxSourcePower:
      case Type.FxSourcePath:
      case Type.FxSourceBurnGemSocket:
        player = getRefPlayer(fxParams, true);
        break;
      }

      switch (type) {
      case Type.FxTargetLibrary:
      case Type.FxTargetManaBarEmber:
      case Type.FxTargetGraveyard:
      case Type.FxTargetManaCount:
      case Type.FxTargetPortrait:
      case Type.FxTargetPath:
      case Type.FxTargetBurnGemSocket:
        player = getRefPlayer(fxParams, false);
        break;
      }

      Creature creature = null;
      if (type == Type.FxSourceAttackNumber || type == Type.FxSourceHealthNumber) {
        creature = getRefCreature(fxParams, true);
        if (creature == null || creature.RemovedFromGame) {
          warnOnFail = false;
        }
      }

      if (type == Type.FxTargetAttackNumber || type == Type.FxTargetHealthNumber) {
        creature = getRefCreature(fxParams, false);
        if (creature == null || creature.RemovedFromGame) {
          warnOnFail = false;
        }
      }

      switch (type) {
      case Type.FxSourceSide: return getSideTransform(fxParams, true, false, false);
      case Type.FxSourceSideCenter: return getSideTransform(fxParams, true, false, true);
      case Type.FxSourceEnemySide: return getSideTransform(fxParams, true, true, false);
      case Type.FxSourceEnemySideCenter: return getSideTransform(fxParams, true, true, true);
      case Type.FxTargetSide: return getSideTransform(fxParams, false, false, false);
      case Type.FxTargetSideCenter: return getSideTransform(fxParams, false, false, true);
      case Type.FxTargetEnemySide: return getSideTransform(fxParams, false, true, false);
      case Type.FxTargetEnemySideCenter: return getSideTransform(fxParams, false, true, true);

      case Type.MidBoard: {
        var instance = SceneSingleton<GameController>.Instance;
        // Returns null, with a warning, when no GameController is present in the scene.
        return XDebug.VerifyWarn(instance != null) ? instance.MidBoardTarget : null;
      }

      case Type.TransformInPrefab: return TransformInPrefab;

      case Type.FxSourceLibrary:
      case Type.FxTargetLibrary:
        return player ? player.Library.transform : null;

      case Type.FxSourceManaBarEmber:
      case Type.FxTargetManaBarEmber:
        // ManaBarEmber and ManaCount both resolve to the same mana bubble transform.
        return player ? player.ManaBar.ManaBubble.transform : null;

      case Type.FxSourceGraveyard:
      case Type.FxTargetGraveyard:
        return player ? player.Graveyard.transform : null;

      case Type.FxSourceManaCount:
      case Type.FxTargetManaCount:
        return player ? player.ManaBar.ManaBubble.transform : null;

      case Type.FxSourcePortrait:
      case Type.FxTargetPortrait:
        return player ? player.Portrait.portraitImage.transform : null;

      case Type.FxSourceAttackNumber:
      case Type.FxTargetAttackNumber:
        return creature ? creature.PowerText.transform : null;

      case Type.FxSourceHealthNumber:
      case Type.FxTargetHealthNumber:
        return creature ? creature.HealthText.transform : null;

      case Type.TopBarPacks:
        // Each top-bar kind returns null when the top bar is not instantiated or the icon is
        // unset.
        if (!TopBar.IsInstantiated) {
          return null;
        }

        var boosterTopBarIcon = TopBar.Instance.BoosterIcon;
        return (boosterTopBarIcon != null) ? boosterTopBarIcon.transform : null;

      case Type.TopBarEssence:
        if (!TopBar.IsInstantiated) {
          return null;
        }

        var essenceTopBarIcon = TopBar.Instance.EssenceIcon;
        return (essenceTopBarIcon != null) ? essenceTopBarIcon.transform : null;

      case Type.TopBarGold:
        if (!TopBar.IsInstantiated) {
          return null;
        }

        var goldTopBarIcon = TopBar.Instance.GoldIcon;
        return (goldTopBarIcon != null) ? goldTopBarIcon.transform : null;

      case Type.TopBarMythril:
        if (!TopBar.IsInstantiated) {
          return null;
        }

        var premiumTopBarIcon = TopBar.Instance.PremiumIcon;
        return (premiumTopBarIcon != null) ? premiumTopBarIcon.transform : null;

      case Type.FxSourcePower:
        return (player && (player.Power != null)) ? player.Power.transform : null;

      case Type.FxSourcePath:
      case Type.FxTargetPath:
        return (player && (player.Path != null)) ? player.Path.transform : null;

      case Type.FxSourceBurnGemSocket:
      case Type.FxTargetBurnGemSocket: {
        // Null when there is no player or the player's mana bar is not a ManaBar. Intensity must
        // hold a value defined in ManaType; any other value returns null before the socket lookup.
        var manaBar = player?.ManaBar as ManaBar;
        if (manaBar == null || !fxParams.Intensity.HasValue || !System.Enum.IsDefined(typeof(ManaType), fxParams.Intensity.Value)) {
          return null;
        }

        int index = manaBar.GetBurnGemSocket((ManaType)fxParams.Intensity.Value);
        // A negative socket index means no burn gem socket exists, so null is returned.
        return (index < 0) ? null : manaBar.gemSockets[index];
      }
      // Lane kinds use the lane recorded on the entity's IEntity rather than any player on the
      // effect.
      case Type.FxSourceLane: {
        warnOnFail = false;
        var entity = fxParams.Source?.Entity;
        return getLaneTransform(entity?.IEntity);
      }
      case Type.FxTargetLane: {
        warnOnFail = false;
        var entity = fxParams.Target?.Entity;
        return getLaneTransform(entity?.IEntity);
      }

      default: return null;
      }
    }

    /// <summary>
    /// A negative PlayerIdx on the chosen side has no player, so null is returned.
    /// </summary>
    private static Transform getSideTransform (FxParams fxParams, bool sourceOrTarget, bool enemy, bool center) {
      // sourceOrTarget true picks the source player. enemy switches to the opposite player, and
      // center picks SideCenterTarget instead of SideTarget.
      if (!XDebug.VerifyWarn(SceneSingleton<GameController>.IsInstantiated)) { return null; }

      Player player = getRefPlayer(fxParams, sourceOrTarget);
      if (player == null) { return null; }
      if (enemy) {
        player = SceneSingleton<GameController>.Instance.GetOppositePlayer(player.Index);
      }

      return center ? player.SideCenterTarget : player.SideTarget;
    }

    /// <summary>
    /// sourceOrTarget true reads the source's PlayerIdx, otherwise the target's. A negative index
    /// returns null before the lookup.
    /// </summary>
    private static Player getRefPlayer (FxParams fxParams, bool sourceOrTarget) {
      if (!XDebug.VerifyWarn(SceneSingleton<GameController>.IsInstantiated)) { return null; }

      int relativeIndex;
      if (sourceOrTarget) {
        relativeIndex = fxParams.Source.PlayerIdx;
      } else {
        relativeIndex = fxParams.Target.PlayerIdx;
      }

      if (relativeIndex < 0) { return null; }
      return GameController.GetPlayer(relativeIndex);
    }

    /// <summary>
    /// Gets the fx target transform for the entity's lane.
    /// </summary>
    /// <param name="ientity"></param>
    /// <returns></returns>
    private Transform getLaneTransform(IEntity ientity) {
      // Null when the entity or its player is missing, or when the lane index is outside the
      // player's range; for example, lane 3 with a range of 0 to 2 gives null.
      if (ientity != null) {
        Player player = GameController.GetPlayer(ientity.PlayerIdx);
        if (player != null) {
          player.GetLaneIndexes (out int minIndex, out int maxIndex);
          int entityLaneIndex = ientity.Lane;
          if (entityLaneIndex >= minIndex && entityLaneIndex <= maxIndex) {
            Lane lane = player.GetLaneByIndex (entityLaneIndex);
            return lane?.FxTarget;
          }
        }
      }
      return null;
    }

    /// <summary>
    /// Null when the chosen entity is not a Creature.
    /// </summary>
    private static Creature getRefCreature (FxParams fxParams, bool sourceOrTarget) {
      return (sourceOrTarget ? fxParams.Source.Entity : fxParams.Target.Entity) as Creature;
    }
  }
}
