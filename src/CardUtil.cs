using System.IO;
using BrisaTec;
using BrisaTec.Util;
using TMPro;
using UnityEngine;

namespace BrisaTec.Ccg
{
	internal class CardUtil
	{
		public static readonly int CardBackTexId = Shader.PropertyToID("_CardBackTex");
		public static readonly int CardBackColor0Id = Shader.PropertyToID("_CardBackColor0");
		public static readonly int CardBackTintTexId = Shader.PropertyToID("_CardBackTintTex");
		public static readonly int CardBackColor1Id = Shader.PropertyToID("_CardBackColor1");
		public static readonly int CardBackColor2Id = Shader.PropertyToID("_CardBackColor2");
		public static readonly int CardTrimTexId = Shader.PropertyToID("_CardTrimTex");
		public static readonly int CardTrimColor0Id = Shader.PropertyToID("_CardTrimColor0");
		public static readonly int CardTrimTintTexId = Shader.PropertyToID("_CardTrimTintTex");
		public static readonly int CardTrimColor1Id = Shader.PropertyToID("_CardTrimColor1");
		public static readonly int CardTrimColor2Id = Shader.PropertyToID("_CardTrimColor2");

		// Loads a framing or art image by filename for the current card reskin in use.
		public static Texture2D LoadTexture(string name, ArtTextureQuality textureQuality = ArtTextureQuality.Default)
		{
			// This never returns null. A failed load logs a warning and falls back to the built-in
			// black texture.
			var tex = TextureManager.GetOrCreateInstance().LoadTexture(name, textureQuality);
			if (tex == null)
			{
				XDebug.LogWarning("Unable to load art from [{0}]", name);
				tex = Texture2D.blackTexture;
			}

			return tex;
		}

		// Loads a framing or art image in a GUID for the current card reskin in use.
		public static Texture2D LoadTexture(GUID framing, ArtTextureQuality textureQuality = ArtTextureQuality.Default)
		{
			// An invalid GUID returns null without a warning, unlike the name overload, which
			// always returns a texture.
			if (framing == GUID.Invalid)
			{
				return null;
			}

			var name = ArtDatabase.Instance.GetFilename(framing);
			if (!XDebug.VerifyWarn(!string.IsNullOrEmpty(name)))
			{
				return null;
			}

			return LoadTexture(name, textureQuality);
		}

		// Loads the mask associated with a framing GUID for the current card reskin.
		public static Texture2D LoadTextureMask(GUID framing)
		{
			if (!XDebug.VerifyWarn(framing != GUID.Invalid))
			{
				return null;
			}

			var name = ArtDatabase.Instance.GetFilename(framing);
			if (!XDebug.VerifyWarn(!string.IsNullOrEmpty(name)))
			{
				return null;
			}

			// The mask is found by naming convention: the framing's filename with "_mask"
			// appended.
			name += "_mask";
			return LoadTexture(name);
		}

		static Texture2D LoadTextureSlug(CardData cardData)
		{
			// Non-null only when the card has both framing data and art data.
			var fh = GetSlugAssetPath(cardData);
			if (fh == null)
			{
				return null;
			}

			return AssetBundleLoader.Instance.Load<Texture2D>(fh);
		}

		public static string GetSlugAssetPath(CardData cardData)
		{
			if (cardData == null)
			{
				return null;
			}

			var artData = ArtDatabase.Instance.GetArtDataFromFraming(cardData.slug, cardData.name);
			if (!XDebug.Verify(ArtDatabase.Instance.FramingByGuid.TryGetValue(cardData.slug, out var framingData)))
			{
				return null;
			}

			if (XDebug.Verify(artData != null))
			{
				// This gives "<art file's directory>/GeneratedSlugs/<framing name>". Backslashes
				// are turned into forward slashes so the same path works on every platform when
				// loaded from asset bundles.
				return Path.Combine(FileSystem.GetDirectoryFromFilePath(artData.file), "GeneratedSlugs",
					Path.GetFileName(framingData.name)).Replace('\\', '/');
			}

			return null;
		}

		///<summary>
		/// Gets a slug texture / offset / scale for a given card data asset.
		/// If the cardData is a power, then the standard slug art will be used.
		/// </summary>
		/// <param name="cardData">Card data.</param>
		/// <param name="inverseAspectRatio">The aspect ratio (height / width) of the output.  Pass output.height / output.width.</param>
		/// <param name="texture">Slug (output).</param>
		/// <param name="offset">Offset (output).</param>
		/// <param name="scale">Scale (output).</param>
		public static void GetSlugTexture(CardData cardData, float inverseAspectRatio, out Texture2D texture,
			out Vector2 offset, out Vector2 scale)
		{
			var assetName = ArtDatabase.Instance.GetFilename(cardData.slug);

			// A generated slug is already cropped, so it is used with zero offset and unit scale.
			// Power cards, and cards whose generated slug fails to load, fall through to the
			// framing art and a computed crop.
			if (cardData.type != CardType.Power)
			{
				texture = LoadTextureSlug(cardData);
				if (texture != null)
				{
					offset = Vector2.zero;
					scale = Vector2.one;
					return;
				}
			}

			texture = AssetBundleLoader.Instance.Load<Texture2D>(assetName);
			// A crop is computed only for a loaded texture and a valid slug GUID. Otherwise the
			// identity offset and scale are returned.
			if (texture != null && cardData.slug.IsValid)
			{
				ArtDatabase.Instance.GetMaterialOffsetScale(texture, cardData.slug, inverseAspectRatio, out offset,
					out scale);
			}
			else
			{
				offset = Vector2.zero;
				scale = Vector2.one;
			}
		}

		// Sets up the colored gems that are drawn underneath the cost sprite to the left, according to the cardData.
		// Also updates the position of the Gallery Button, if provided, since that needs to be moved down with more costs.
		public static void SetupColoredCostGems(CardData cardData, SAbilities abilities, SpriteRenderer manaCostSprite,
			SpriteRenderer manaGemBackground, Transform galleryButton)
		{
			if (manaCostSprite == null)
			{
				return;
			}

			var newSymbolCount = 0;
			// Gems are drawn only when the card has colored costs and no effect flag suppresses
			// them. Otherwise the else branch hides the sprite and clears any earlier clones.
			if (!(abilities.GetEffectFlags(cardData) & CardEffectFlag.CastingCostNoGems).HasAnyFlags && cardData.CostsColored)
			{
				manaCostSprite.SetGameObjectActive(true);

				var symbolCount = 0;
				var additionalCostSymbols = 0;
				// Iterate over the cost sprites (for colored mana symbols) and add new cost symbols.
				for (var ii = 0; ii < 6; ++ii)
				{
					for (var jj = 0; jj < cardData.GetCost(ii); ++jj)
					{
						SpriteRenderer symbol;
						// The first symbol reuses the template sprite itself. Destroying its
						// siblings here removes clones left by an earlier call, so repeated setups
						// never pile up symbols.
						if (symbolCount == 0)
						{
							symbol = manaCostSprite;
							manaCostSprite.gameObject.DestroySiblings();
						}
						else
						{
							// Every later symbol is a clone of the template, with its sibling
							// index, position, rotation and scale copied from the template.
							var symbolObj = Object.Instantiate(manaCostSprite.transform.gameObject);
							symbol = symbolObj.GetComponent<SpriteRenderer>();
							symbol.transform.SetParent(manaCostSprite.transform.parent);
							symbol.transform.SetSiblingIndex(
								manaCostSprite.transform.GetSiblingIndex() + symbolCount);
							// Clones step by ManaSymbolOffset per symbol: downward on full-art
							// cards, rightward otherwise. With an offset of 0.3, the third symbol
							// (symbolCount 2) sits 0.6 from the template.
							var offset = symbolCount * GameDatabase.Instance.uiData.ManaSymbolOffset;
							var posOffset = cardData.IsFullArt
								? new Vector3(0f, -offset, 0f)
								: new Vector3(offset, 0f, 0f);
							symbol.transform.localPosition = manaCostSprite.transform.localPosition + posOffset;
							symbol.transform.localRotation = manaCostSprite.transform.localRotation;
							symbol.transform.localScale = manaCostSprite.transform.localScale;
							// This counts only the clones, not the template. Three symbols give 2.
							++additionalCostSymbols;
						}

						symbol.sprite = GameDatabase.Instance.uiData.manaSymbols[ii];
						++symbolCount;
					}
				}

				// Make sure the mana cost symbol has enough space to fit all the additional symbols.
				if (manaGemBackground != null)
				{
					manaGemBackground.SetGameObjectActive(cardData.IsFullArt);
					if (cardData.IsFullArt)
					{
						// The background grows from the prefab's original height, not its current
						// one, so calling this again does not keep stretching it.
						var initialSize = GameDatabase.Instance.prefabs.CardEx.manaGemBackground.size.y;
						// The offset is in the parent's space, so dividing by the background's Y
						// scale turns it into sprite size units. Max with Epsilon guards against a
						// zero scale. With an offset of 0.2 and a scale of 0.5, each extra symbol
						// adds 0.4.
						var offsetSize = GameDatabase.Instance.uiData.ManaSymbolOffset /
										 Mathf.Max(Mathf.Epsilon, manaGemBackground.transform.localScale.y);
						manaGemBackground.size =
							new Vector2(manaGemBackground.size.x, initialSize + additionalCostSymbols * offsetSize);
					}
				}

				newSymbolCount = additionalCostSymbols;
			}
			else
			{
				// No cost gems to display.
				manaCostSprite.gameObject.DestroySiblings();
				manaCostSprite.SetGameObjectActive(false);

				if (manaGemBackground != null)
				{
					manaGemBackground.SetGameObjectActive(false);
				}

				// -1 makes the gallery button below move up by one offset when no gem is shown.
				newSymbolCount = -1;
			}

			// Move the Gallery button down to compensate for the shape of the cost symbol container.
			if (cardData.IsFullArt && galleryButton != null)
			{
				// The button is placed relative to the prefab's resting Y, so the result is the
				// same however often this runs. With 2 extra symbols and an offset of 0.3, it ends
				// up 0.6 below that Y.
				var initialYPosition = GameDatabase.Instance.prefabs.CardEx.GalleryButton != null
					? GameDatabase.Instance.prefabs.CardEx.GalleryButton.transform.localPosition.y
					: 0f;
				galleryButton.localPosition = new Vector3(galleryButton.localPosition.x,
					initialYPosition - GameDatabase.Instance.uiData.ManaSymbolOffset * newSymbolCount,
					galleryButton.localPosition.z);
			}
		}

		// Sets up the card burn color, including turning the blank and mana gem sprite into something that's appropriate for the current state of the card.
		// Constant state handled here:
		//   Burnable but not burned - should have nothing special going on with the blank and the blank has gems and the name / cost are white.
		//   Burned state - blank should be different, gems should be different, name and cost should be different.
		public static void SetupBurnColor(CardData carddata, SpriteRenderer cardStripe, SpriteRenderer burnRing,
			MeshRenderer blank, TextMeshPro nameText, TextMeshPro clearManaText, bool isBurnable, BurnState burnState,
			bool isFullArt, bool isPhantom,
			bool hasStealthAndIdentityHidden)
		{
			// Without a blank renderer nothing is changed, not even the stripe or the text.
			if (!XDebug.Verify(blank != null))
			{
				return;
			}

			var defaultColor = GameDatabase.UiData.DefaultCardNameColor;
			var burnedColor = GameDatabase.UiData.BurntCardNameColor;
			var phantomColor = GameDatabase.UiData.CardNameColorPhantom;
			var phantomBurnedColor = GameDatabase.UiData.CardNameColorPhantomBurnt;

			// Card stripe. Show the unburnable stripe if identity is hidden as well.
			if (cardStripe != null)
			{
				// The burned stripe takes priority over the unburnable stripe, even when identity
				// is hidden.
				if (burnState == BurnState.Burned)
				{
					cardStripe.sprite = GameDatabase.UiData.CardStripesBurnt[(int) carddata.burn];
				}
				else if (!isBurnable || hasStealthAndIdentityHidden)
				{
					cardStripe.sprite = GameDatabase.UiData.CardStripeUnburnable;
				}
				else
				{
					cardStripe.sprite = GameDatabase.UiData.CardStripes[(int) carddata.burn];
				}
			}

			// Show as unburnable if identity is hidden, as well.
			if (!isBurnable || hasStealthAndIdentityHidden)
			{
				// Wild and Event cards never show a ring. Only Wild swaps its blank; an Event card
				// keeps whatever blank material it already had.
				if (carddata.type != CardType.Wild && carddata.type != CardType.Event)
				{
					if (burnRing != null)
					{
						burnRing.SetGameObjectActive(true);
						burnRing.sprite = GameDatabase.UiData.BurnCircleUnburnable;
						burnRing.color = Color.white; // Should be white now, since we set to unburnable.
					}

					// Index 6 in both blank-material arrays is the unburnable variant, so those
					// arrays need at least seven entries.
					blank.sharedMaterial = isFullArt
						? GameDatabase.UiData.CardFullArtBlankMaterials[6] // 6 == Unburnable version
						: GameDatabase.UiData.CardBlankMaterials[6];

					if (nameText != null)
					{
						nameText.color = isPhantom ? phantomColor : defaultColor;
					}

					if (clearManaText != null)
					{
						clearManaText.SetGameObjectActive(true);
					} //Shows the clear mana symbol.
				}
				else
				{
					if (burnRing != null)
					{
						burnRing.SetGameObjectActive(false); // Hide ring since it needs to match the card
					}

					if (carddata.type == CardType.Wild)
					{
						blank.sharedMaterial = GameDatabase.UiData.WildCardBlankMaterial;
					}

					if (nameText != null)
					{
						nameText.color = defaultColor;
					}

					if (clearManaText != null)
					{
						clearManaText.SetGameObjectActive(false);
					} //Hide the clear mana symbol since this is a standard card
				}
			}
			else if (burnState == BurnState.Available)
			{
				// carddata.burn indexes the blank arrays, the stripe arrays and BurnCircleBurnable
				// alike, so every one of them needs an entry for each burn value used.
				blank.sharedMaterial = isFullArt
					? GameDatabase.UiData.CardFullArtBlankMaterials[(int) carddata.burn]
					: GameDatabase.UiData.CardBlankMaterials[(int) carddata.burn];
				if (nameText != null)
				{
					nameText.color = isPhantom ? phantomColor : defaultColor;
				}

				if (clearManaText != null)
				{
					clearManaText.SetGameObjectActive(true);
				} //Shows the clear mana symbol.

				if (burnRing != null)
				{
					burnRing.SetGameObjectActive(true);
					burnRing.sprite =
						GameDatabase.UiData.BurnCircleBurnable[
							(int) carddata.burn]; // Sets the Active gem to the proper color of the active.
					burnRing.color = Color.white;
				}
			}
			else
			{
				// Any burn state other than Available is drawn as burned here.
				blank.sharedMaterial = isFullArt
					? GameDatabase.Instance.prefabs.BurntCardExMaterial
					: GameDatabase.Instance.prefabs.BurntCardMaterial;
				if (nameText != null)
				{
					nameText.color = isPhantom ? phantomBurnedColor : burnedColor;
				}

				if (clearManaText != null)
				{
					clearManaText.SetGameObjectActive(true);
				} //Shows the clear mana symbol.

				if (burnRing != null)
				{
					burnRing.SetGameObjectActive(true);
					burnRing.sprite = GameDatabase.UiData.BurnCircleBurnt;
					burnRing.color = Color.white;
				}
			}
		}

		// Write the required properties into the given material property block.
		public static void WriteCardbackPropertyBlock(DeckCardback cardback, MaterialPropertyBlock materialPropertyBlock,
			Texture defaultBackground, Texture defaultBackgroundTint, Texture defaultTrim, Texture defaultTrimTint)
		{
			// Update material texture with cardback file.
			if (cardback.CardbackBackground != GUID.Invalid)
			{
				// If the cardback entry is missing, this slot is left untouched, and the property
				// block keeps whatever it held before.
				var data = MTSingleton<WorldDatabase>.Instance.GetCardbacks().Get(cardback.CardbackBackground);
				if (XDebug.Verify(data != null))
				{
					var texture = LoadTexture(data.File);
					materialPropertyBlock.SetTexture(CardBackTexId, texture);

					var tintColor0 = XColor.FromRgba(data.TintColor0);
					materialPropertyBlock.SetColor(CardBackColor0Id, tintColor0);

					var tintTexture = defaultBackgroundTint;
					if (!string.IsNullOrEmpty(data.TintFile))
					{
						tintTexture = LoadTexture(data.TintFile);
					}

					// The tint colors are set only when some tint texture exists, from the
					// cardback data or the supplied default. With no tint texture, the earlier
					// tint values in the block stay as they are.
					if (tintTexture != null)
					{
						materialPropertyBlock.SetTexture(CardBackTintTexId, tintTexture);

						var tintColor1 = XColor.FromRgba(data.TintColor1);
						materialPropertyBlock.SetColor(CardBackColor1Id, tintColor1);

						var tintColor2 = XColor.FromRgba(data.TintColor2);
						materialPropertyBlock.SetColor(CardBackColor2Id, tintColor2);
					}
				}
			}
			else
			{
				// An invalid GUID resets the slot to the supplied default, so an earlier cardback
				// texture in the block is overwritten.
				materialPropertyBlock.SetTexture(CardBackTexId, defaultBackground);
			}

			if (cardback.CardbackTrim != GUID.Invalid)
			{
				var data = MTSingleton<WorldDatabase>.Instance.GetCardbacks().Get(cardback.CardbackTrim);
				if (XDebug.Verify(data != null))
				{
					var texture = LoadTexture(data.File);
					materialPropertyBlock.SetTexture(CardTrimTexId, texture);

					var tintColor0 = XColor.FromRgba(data.TintColor0);
					materialPropertyBlock.SetColor(CardTrimColor0Id, tintColor0);

					var tintTexture = defaultTrimTint;
					if (!string.IsNullOrEmpty(data.TintFile))
					{
						tintTexture = LoadTexture(data.TintFile);
					}

					if (tintTexture != null)
					{
						materialPropertyBlock.SetTexture(CardTrimTintTexId, tintTexture);

						var tintColor1 = XColor.FromRgba(data.TintColor1);
						materialPropertyBlock.SetColor(CardTrimColor1Id, tintColor1);

						var tintColor2 = XColor.FromRgba(data.TintColor2);
						materialPropertyBlock.SetColor(CardTrimColor2Id, tintColor2);
					}
				}
			}
			else
			{
				materialPropertyBlock.SetTexture(CardTrimTexId, defaultTrim);
			}
		}

		public static void SetupCardback(DeckCardback cardback, Renderer renderer)
		{
			// The defaults are read from the shared material, so clearing a cardback slot restores
			// the material's own textures rather than leaving the previous override.
			var currentBackTexture = renderer.sharedMaterial.GetTexture(CardBackTexId);
			var currentBackTintTexture = renderer.sharedMaterial.GetTexture(CardBackTintTexId);
			var currentBackSecondaryTexture = renderer.sharedMaterial.GetTexture(CardTrimTexId);
			var currentBackSecondaryTintTexture = renderer.sharedMaterial.GetTexture(CardTrimTintTexId);
			var materialPropertyBlock = TempObject.MaterialPropertyBlock;
			// The existing block is read first, so properties set elsewhere on this renderer
			// survive the write.
			renderer.GetPropertyBlock(materialPropertyBlock);
			WriteCardbackPropertyBlock(cardback, materialPropertyBlock,
				currentBackTexture, currentBackTintTexture, currentBackSecondaryTexture,
				currentBackSecondaryTintTexture);
			renderer.SetPropertyBlock(materialPropertyBlock);
		}

		private static Texture2D _clearTexture;

		public static Texture2D clearTexture
		{
			get
			{
				// Unity's null check is also true for a destroyed texture, so the texture is
				// rebuilt in that case.
				if (_clearTexture == null)
				{
					_clearTexture = new Texture2D(2, 2, TextureFormat.ARGB32, false);
					_clearTexture.SetPixel(0, 0, Color.clear);
					_clearTexture.SetPixel(1, 0, Color.clear);
					_clearTexture.SetPixel(0, 1, Color.clear);
					_clearTexture.SetPixel(1, 1, Color.clear);

					// Apply uploads the four transparent pixels. Without it, the GPU copy would
					// not hold them.
					_clearTexture.Apply();
				}

				return _clearTexture;
			}
		}

		public static void SetupCardbackRewardDisplay(DeckCardback cardback, Renderer renderer)
		{
			// Reward displays ignore the material's own background and trim. An unset background
			// shows black and an unset trim shows nothing, while the tint textures still come from
			// the material.
			Texture defaultBackTexture = Texture2D.blackTexture;
			var currentBackTintTexture = renderer.sharedMaterial.GetTexture(CardBackTintTexId);
			Texture defaultSecondaryTexture = clearTexture;
			var currentBackSecondaryTintTexture = renderer.sharedMaterial.GetTexture(CardTrimTintTexId);
			var materialPropertyBlock = TempObject.MaterialPropertyBlock;
			renderer.GetPropertyBlock(materialPropertyBlock);
			WriteCardbackPropertyBlock(cardback, materialPropertyBlock,
				defaultBackTexture, currentBackTintTexture, defaultSecondaryTexture,
				currentBackSecondaryTintTexture);
			renderer.SetPropertyBlock(materialPropertyBlock);
		}

		public static void SetupCardback(DeckCardback cardback, Renderer renderer, int materialIndex)
		{
			// materialIndex must be valid for sharedMaterials. The property block is read and
			// written for that sub-material only.
			var currentBackTexture = renderer.sharedMaterials[materialIndex].GetTexture(CardBackTexId);
			var currentBackTintTexture = renderer.sharedMaterials[materialIndex].GetTexture(CardBackTintTexId);
			var currentBackSecondaryTexture = renderer.sharedMaterials[materialIndex].GetTexture(CardTrimTexId);
			var currentBackSecondaryTintTexture = renderer.sharedMaterials[materialIndex].GetTexture(CardTrimTintTexId);
			var materialPropertyBlock = TempObject.MaterialPropertyBlock;
			renderer.GetPropertyBlock(materialPropertyBlock, materialIndex);
			WriteCardbackPropertyBlock(cardback, materialPropertyBlock,
				currentBackTexture, currentBackTintTexture, currentBackSecondaryTexture,
				currentBackSecondaryTintTexture);
			renderer.SetPropertyBlock(materialPropertyBlock, materialIndex);
		}


		// Gets the material that should be used for a mesh art object.
		public static Material GetMeshArtMaterial(bool grayedOut, bool prestige)
		{
			// Null is returned before the game database exists, and also when the chosen material
			// is unassigned.
			if (!GameDatabase.IsInstantiated)
			{
				return null;
			}

			if (grayedOut)
			{
				if (prestige)
				{
					if (XDebug.Verify(GameDatabase.Instance.uiData.ArtMaterialPrestigeGray != null))
					{
						return GameDatabase.Instance.uiData.ArtMaterialPrestigeGray;
					}
				}
				else
				{
					if (XDebug.Verify(GameDatabase.Instance.uiData.ArtMaterialGray != null))
					{
						return GameDatabase.Instance.uiData.ArtMaterialGray;
					}
				}
			}
			else
			{
				if (prestige)
				{
					if (XDebug.Verify(GameDatabase.Instance.uiData.ArtMaterialPrestige != null))
					{
						return GameDatabase.Instance.uiData.ArtMaterialPrestige;
					}
				}
				else
				{
					if (XDebug.Verify(GameDatabase.Instance.uiData.ArtMaterial != null))
					{
						return GameDatabase.Instance.uiData.ArtMaterial;
					}
				}
			}

			return null;
		}

		// Sets up offset and scale for an art material; material should be unique already.
		public static void SetupMeshArt(Material materialInstance, GUID framing, Texture2D arttex,
			float inverseAspectRatio = 1f, string debugSource = "")
		{
			// This writes offset and scale directly into the material, so a shared material would
			// change every renderer that uses it.
			ArtDatabase.Instance.SetMaterialTextureOffsetScale(materialInstance, arttex, framing, inverseAspectRatio);
		}
	}
}
