/*
 * Card view for Path, Power and Brand cards that adds a text-art mesh to the base card and
 * supplies path-card sizes and text settings. SetupArt draws text art from relic data for Path and
 * Power cards, and a fixed image for Brand cards. The art goes into a per-card material instance
 * that is created on first use and destroyed with the card. Brand cards always count as owned;
 * other cards count as owned when the client has unlocked that relic.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
  [RequireComponent(typeof (HighlightSelector))]
  public class PathCard : BaseCard
  {
    public GameObject OneStageCastingEffect;
    public MeshRenderer textArtMesh;
    private Material textArtMaterialInstance;
    public Material TextArtMaterial
    {
      get
      {
        // Reading renderer.material makes a per-renderer copy; caching it means later reads reuse
        // the same instance.
        if ((Object) this.textArtMaterialInstance == (Object) null)
          this.textArtMaterialInstance = this.textArtMesh.material;
        return this.textArtMaterialInstance;
      }
      set
      {
        // Assigning the shared material and destroying the cached copy means the next get makes an
        // instance of the new material.
        this.textArtMesh.sharedMaterial = value;
        BrisaTec.Util.GameObjectUtil.SafeDestroyMaterial(ref this.textArtMaterialInstance);
      }
    }

    public override Vector3 CardSize
    {
      get
      {
        return GameDatabase.UiData.PathCardSize;
      }
    }

    public override float ArtInverseAspectRatio
    {
      get
      {
        return GameDatabase.UiData.PathCardArtInverseAspectRatio;
      }
    }

    private void Awake()
    {
      this.awake();
    }

    protected override void OnEnable()
    {
      base.OnEnable();
    }

    protected override void OnDisable()
    {
      base.OnDisable();
    }

    private void OnDestroy()
    {
      this.onDestroy();
      // Instanced materials are not freed with the object, so the cached one is destroyed here.
      BrisaTec.Util.GameObjectUtil.SafeDestroyMaterial(ref this.textArtMaterialInstance);
    }

    public override bool IsOwned
    {
      get
      {
        // Missing CardData or missing relic information counts as not owned.
        if (!XDebug.Verify(this.CardData != null, new ParamGuard()))
          return false;
        if (this.CardData.type == CardType.Brand)
          return true;
        if (!XDebug.Verify(BrisaTec.Util.GlobalSingleton<ClientController>.Instance.HasRelics, new ParamGuard()))
          return false;
        return BrisaTec.Util.GlobalSingleton<ClientController>.Instance.UnlockedRelics.Contains(this.CardGuid);
      }
    }

    public override bool IsSelectable(SelectionController controller)
    {
      // A card can be selected only while it is in play, zooming or zoomed.
      return this.InPlay || this.Zooming || this.Zoomed;
    }

    public static PathCard Instantiate()
    {
      return Object.Instantiate<PathCard>(BrisaTec.Util.GlobalSingleton<GameDatabase>.Instance.prefabs.PathCard);
    }

    protected override void updateType()
    {
      if (!XDebug.Verify((Object) this.typeText != (Object) null && this.CardData != null, new ParamGuard()))
        return;
      this.typeText.Text = this.CardData.LocalizedPathCardTypeString;
    }

    public override IBuildCardTextData GetBuildCardTextData()
    {
      return (IBuildCardTextData) new PathCard.BuildCardTextDataPathCard(this);
    }

    protected override void zoomEnableDetail(bool showTooltips = true)
    {
      base.zoomEnableDetail(showTooltips);
    }

    protected override void SetupArt(CardData carddata, ISEntity entity = null, bool force = false)
    {
      base.SetupArt(carddata, entity, false);
      // Path and Power art comes from the relic's textart path; if there is no relic data or the
      // path is empty, only the base art is set.
      if (carddata.type == CardType.Path || carddata.type == CardType.Power)
      {
        RelicData relicData = BrisaTec.Util.MTSingleton<CardDatabase>.Instance.Relics.GetRelicData(carddata.guid);
        if (!XDebug.Verify(relicData != null, new ParamGuard()) || string.IsNullOrEmpty(relicData.textart))
          return;
        CardUtil.SetupMeshArt(this.TextArtMaterial, BrisaTec.GUID.Invalid, CardUtil.LoadTexture(relicData.textart, ArtTextureQuality.Default), this.ArtInverseAspectRatio, carddata.name);
      }
      else
      {
        // Any type other than Path, Power or Brand fails verification and gets no text art.
        if (!XDebug.Verify(carddata.type == CardType.Brand, new ParamGuard()))
          return;
        CardUtil.SetupMeshArt(this.TextArtMaterial, BrisaTec.GUID.Invalid, CardUtil.LoadTexture("OtherArt/brandcard", ArtTextureQuality.Default), this.ArtInverseAspectRatio, carddata.name);
      }
    }

    /// <summary>
    /// Gives the base text builder the path-card font sizes, text area height and flavor material
    /// from UiData.
    /// </summary>
    private class BuildCardTextDataPathCard : BaseCard.BuildCardTextDataBaseCard
    {
      private readonly PathCard Card;

      public override float CardTextFontSize
      {
        get
        {
          return GameDatabase.UiData.PathCardFontSize;
        }
      }

      public override float CardTextMinFontSize
      {
        get
        {
          return GameDatabase.UiData.PathCardFontSizeMin;
        }
      }

      public override float CardTextAreaHeight
      {
        get
        {
          return GameDatabase.UiData.PathCardTextAreaHeight;
        }
      }

      public override Material FlavorMaterial
      {
        get
        {
          return GameDatabase.UiData.PathCardFlavorTextMaterial;
        }
      }

      public BuildCardTextDataPathCard(PathCard card) : base((BaseCard) card)
      {
        this.Card = card;
      }
    }
  }
}
