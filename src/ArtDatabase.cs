/*
 * Loads three JSON resource files (art, framing and intro) into one lazily created shared database
 * and checks the desert token tables. It then turns each intro entry's framing names into GUIDs,
 * computes a checksum and resolves the named background framings. A framing entry points to its
 * art by name, so most queries go from framing GUID to art name to ArtData. The geometry methods
 * turn a framing's pixel rectangle into UV offset and scale, then apply them to a material or to a
 * renderer's property block. The name-keyed dictionaries stay null until a lookup by name first
 * fills them.
 */
using BrisaTec.Util;
using BrisaTec;
using System.Collections.Generic;
using UnityEngine;
using System;
using XDebug = BrisaTec.XDebug;

namespace BrisaTec.Ccg
{
    public class ArtDatabase
    {
        /// <summary>
        /// Shape of the ArtDb resource; its ByGuid dictionary is handed to ArtByGuid as is, not
        /// copied.
        /// </summary>
        private class TempArtDb
        {
            public Dictionary<GUID, ArtData> ByGuid = new Dictionary<GUID, ArtData>();
        }

        private class TempFramingDb
        {
            public Dictionary<GUID, FramingData> ByGuid = new Dictionary<GUID, FramingData>();
            /// <summary>
            /// Both desert arrays must hold 13 valid GUIDs, which LoadFromResource checks;
            /// GetSpecialLaneFraming treats index 0 as the base framing and indexes 0-12 as
            /// per-lane replacements.
            /// </summary>
            public GUID[] DesertToken = new GUID[13];
            public GUID[] DesertBackToken = new GUID[13];
        }

        /// <summary>
        /// Raw intro entry holding framing names, not GUIDs; PostProcess resolves them into an
        /// IntroData, and the entry is dropped if any name fails to resolve.
        /// </summary>
        private class TempIntroData
        {
            public string Portrait;
            public string IntroLeft;
            public string IntroRight;
            public bool FlipLeft;
            public bool FlipRight;
            public Vector2 Scale;
            public Vector2 LeftOffs;
            public Vector2 RightOffs;
        }

        private class TempIntroDb
        {
            public List<TempIntroData> Data = new List<TempIntroData>();
        }

        /// <summary>
        /// Set once by the Instance getter or Instantiate; both go through LoadFromResource.
        /// </summary>
        static ArtDatabase instance;

        [OmitFromChecksum]
        const string artDbFilename = "ArtDb";
        [OmitFromChecksum]
        const string framingDbFilename = "FramingDb";
        [OmitFromChecksum]
        const string introDbFilename = "IntroDb";

        // ------------------------------------------------------------------

        [NonSerialized]
        public readonly Dictionary<GUID, IntroData> IntroByGuid = new Dictionary<GUID, IntroData>();
        public readonly Dictionary<GUID, ArtData> ArtByGuid;
        /// <summary>
        /// Null until the first GetArtData(string) call fills it from ArtByGuid; a duplicate art
        /// name would make that Add throw.
        /// </summary>
        [NonSerialized]
        [OmitFromChecksum]
        public Dictionary<string, ArtData> ArtByName;

        public readonly Dictionary<GUID, FramingData> FramingByGuid;
        /// <summary>
        /// Filled on the first GetFramingGuidFromName call, and PostProcess makes that call, so it
        /// already exists once loading finishes.
        /// </summary>
        [NonSerialized]
        [OmitFromChecksum]
        public Dictionary<string, FramingData> FramingByName;

        public readonly GUID[] DesertToken;
        public readonly GUID[] DesertBackToken;

        /// <summary>
        /// This and the other background framings below are looked up by fixed names at the end of
        /// PostProcess; a name that is not found leaves GUID.Invalid after a Verify report.
        /// </summary>
        [NonSerialized]
        [OmitFromChecksum]
        public GUID DeckManagerBackgroundFraming;
        [NonSerialized]
        [OmitFromChecksum]
        public GUID BrawlBackgroundFraming;
        [NonSerialized]
        [OmitFromChecksum]
        public GUID PuzzleBackgroundFraming;
        [NonSerialized]
        [OmitFromChecksum]
        public GUID TrialsBackgroundFraming;
        [NonSerialized]
        [OmitFromChecksum]
        public GUID StoreBackgroundFraming;
        [NonSerialized]
        [OmitFromChecksum]
        public GUID PacksBackgroundFraming;
        [NonSerialized]
        [OmitFromChecksum]
        public GUID ChestBackgroundFraming;
        [NonSerialized]
        [OmitFromChecksum]
        public GUID DailyMissionsBackgroundFraming;
        [NonSerialized]
        [OmitFromChecksum]
        public GUID LevelRewardsBackgroundFraming;
        [NonSerialized]
        [OmitFromChecksum]
        public GUID AchievementsBackgroundFraming;
        [NonSerialized]
        [OmitFromChecksum]
        public GUID GauntletBackgroundFraming;
        [NonSerialized]
        [OmitFromChecksum]
        public GUID PvpBackgroundFraming;

        // ---

        [OmitFromChecksum]
        public uint Checksum { get; private set; } 

        /// <summary>
        /// The first read loads and parses all three resource files, so the first caller pays the
        /// loading cost.
        /// </summary>
        public static ArtDatabase Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = LoadFromResource();
                }
                
                return instance;
            }
        }

        /// <summary>
        /// Triggers the same load as Instance without returning it, so the cost can be paid at a
        /// chosen moment.
        /// </summary>
        public static void Instantiate()
        {
            if (instance == null)
            {
                instance = LoadFromResource();
            }
        }

        /// <summary>
        /// Falls back to empty dictionaries when the art or framing data did not deserialize, so
        /// later ContainsKey and TryGetValue calls have something to query.
        /// </summary>
        private ArtDatabase(TempArtDb art, TempFramingDb framing)
        {
            ArtByGuid = art != null && art.ByGuid != null ? art.ByGuid : new Dictionary<GUID, ArtData>();
            FramingByGuid = framing != null && framing.ByGuid != null ? framing.ByGuid : new Dictionary<GUID, FramingData>();
            DesertToken = framing.DesertToken;
            DesertBackToken = framing.DesertBackToken;
        }

        /// <summary>
        /// Order matters: deserialize, verify, construct, then PostProcess, which needs
        /// FramingByGuid in place to resolve intro names. XDebug.Verify reports a failed check and
        /// returns false, but nothing here stops on it; loading carries on. For example, with a
        /// DesertToken array of length 12, the length check is reported and the loop still checks
        /// all 12 entries.
        /// </summary>
        static public ArtDatabase LoadFromResource( bool generateTextureQualityLevels = true )
        {
            TempArtDb temp = Json.FromJsonResouceFile<TempArtDb>(artDbFilename, true, Json.OptionFlags.PerformVersioning);
            TempFramingDb tempFramingDb = Json.FromJsonResouceFile<TempFramingDb>(framingDbFilename, true, Json.OptionFlags.PerformVersioning);
            TempIntroDb temIntrop = Json.FromJsonResouceFile<TempIntroDb>(introDbFilename, true, Json.OptionFlags.PerformVersioning);
            
            XDebug.Verify(temp != null && temp.ByGuid != null, "Failed to load resource file: {0}", artDbFilename);
            XDebug.Verify(tempFramingDb != null && tempFramingDb.ByGuid != null, "Failed to load resource file: {0}", framingDbFilename);

            if (tempFramingDb != null)
            {
                XDebug.Verify(tempFramingDb.DesertToken != null && tempFramingDb.DesertToken.Length == 13, "{0} missing or invalid DesertToken framing", framingDbFilename);
                for (int i = 0; i < tempFramingDb.DesertToken.Length; ++i)
                {
                    XDebug.Verify(tempFramingDb.DesertToken[i] != GUID.Invalid, "{0} invalid DesertToken framing index: {1}", framingDbFilename, i);
                }

                XDebug.Verify(tempFramingDb.DesertBackToken != null && tempFramingDb.DesertBackToken.Length == 13, "{0} missing or invalid DesertBackToken framing", framingDbFilename);
                for (int i = 0; i < tempFramingDb.DesertBackToken.Length; ++i)
                {
                    XDebug.Verify(tempFramingDb.DesertBackToken[i] != GUID.Invalid, "{0} invalid DesertBackToken framing index: {1}", framingDbFilename, i);
                }
            }

            ArtDatabase db = new ArtDatabase(temp, tempFramingDb);
            db.PostProcess(temIntrop.Data);
            return db;
        }

        /// <summary>
        /// Returns GUID.Invalid for a null or empty name without a warning, and for an unknown name
        /// with a warning.
        /// </summary>
        public GUID GetFramingGuidFromName(string framing)
        {
            if (string.IsNullOrEmpty(framing))
            {
                return GUID.Invalid;
            }
            
            if (FramingByName == null)
            {
                FramingByName = new Dictionary<string, FramingData>();
                // Each framing is keyed by its name field; two framings with the same name would
                // make Add throw.
                foreach (KeyValuePair<GUID, FramingData> it in FramingByGuid)
                {
                    FramingByName.Add(it.Value.name, it.Value);
                }
            }

            FramingData data;
            if (!FramingByName.TryGetValue(framing, out data))
            {
                XDebug.LogWarning("Failed to find framing guid named {0}", framing);
                return GUID.Invalid;
            }
            return data.Guid;
        }

        /// <summary>
        /// Returns null for an unknown GUID instead of throwing.
        /// </summary>
        public ArtData GetArtData(GUID art)
        {
            if (!ArtByGuid.ContainsKey(art))
            {
                return null;
            }

            return ArtByGuid[art];
        }

        /// <summary>
        /// Fills ArtByName on first use, then answers from it; an unknown name gives null.
        /// </summary>
        public ArtData GetArtData(string art)
        {
            if (ArtByName == null)
            {
                ArtByName = new Dictionary<string, ArtData>();
                foreach (KeyValuePair<GUID, ArtData> it in ArtByGuid)
                {
                    ArtByName.Add(it.Value.name, it.Value);
                }
            }

            if (!ArtByName.ContainsKey(art))
            {
                return null;
            }

            return ArtByName[art];
        }

        /// <summary>
        /// Two steps: framing GUID to framing entry, then the entry's art name to ArtData through
        /// GetArtData(string). Either failure is reported through Verify and returns null.
        /// </summary>
        public ArtData GetArtDataFromFraming(GUID framing, string name)
        {
            if (!XDebug.Verify(framing != GUID.Invalid && FramingByGuid.ContainsKey(framing), "Failed to find framing: {0} ({1})", framing, name))
            {
                return null;
            }

            var framingData = FramingByGuid[framing];
            var artData = GetArtData(framingData.art);
            if (!XDebug.Verify(artData != null))
            {
                return null;
            }

            return artData;
        }

        /// <summary>
        /// Replaces only the desert token's base framing. Example: framing equal to DesertToken[0]
        /// with lane 5 returns DesertToken[5], or DesertBackToken[5] when back is true. Any other
        /// framing, or a lane outside 0-12, which also fails the Verify, comes back unchanged.
        /// </summary>
        public GUID GetSpecialLaneFraming(GUID framing, int lane, bool back)
        {
            if (!XDebug.Verify(framing != GUID.Invalid && FramingByGuid.ContainsKey(framing)))
            {
                return framing;
            }

            var desertToken = back ? DesertBackToken : DesertToken;

            // hijack the framing for the desert token if sent in
            if (XDebug.Verify(desertToken != null && desertToken.Length == 13 && lane >= 0 && lane < 13)
                && framing == desertToken[0])
            {
                return desertToken[lane];
            }

            return framing;
        }

        /// <summary>
        /// An unknown or invalid framing gives the whole texture, (0,0,1,1).
        /// </summary>
        public Rect GetUVRect(GUID framing, Texture tex, float aspectRatio = 1.0f, bool flip = false)
        {
            if (framing == GUID.Invalid || !FramingByGuid.ContainsKey(framing))
            {
               return new Rect(0,0,1,1);
            }

            var framingData = FramingByGuid[framing];
            var rect =  framingData.GetUVRect(tex, aspectRatio);

            // Mirrors the rect horizontally by moving x to the right edge and negating the width.
            // Example: x 0.2 and width 0.5 become x 0.7 and width -0.5.
            if (flip)
            {
                rect.x += rect.width;
                rect.width = -rect.width;
            }

            return rect;
        }

        /// <summary>
        /// Fits the whole texture width from the top-left corner at the given aspect ratio.
        /// Example: a 512x1024 texture with aspectRatio 2 gives w2 0.5, w 512 and h 256, so the
        /// Rect is (0, 0.75, 1, 0.25).
        /// </summary>
        public Rect GetUVRect(Texture tex, float aspectRatio = 1.0f, bool flip = false)
        {
            float refW = tex.width;
            float refH = tex.height;

            // get starting UVs
            float startingW = 0.0f;
            float startingH = 0.0f;

            float w = (float)tex.width;

            // w2 is height per unit of width; ratios at or below 0.01 count as 1.
            float w2 = aspectRatio > 0.01f ? (1.0f / aspectRatio) : 1.0f;

            float h = 0.0f;
            // This branch is taken only for a zero-width texture. There w is the smaller of the
            // remaining width and the remaining height divided by w2.
            if (w == 0)
            {
                float RHS1 = (refW - startingW); // = [UV SW] x [UV W]
                float RHS2 = Mathf.Ceil((refH - startingH) / w2 ); // = [UV SH] x [UV W]
                w = Mathf.Min( RHS1, RHS2 );
                h = XMath.Abs(w) * w2;
            }
            else if (aspectRatio < 0.01f)
            {
                h = refH;
            }
            else
            {
                h = XMath.Abs(w) * w2;
            }
            // Heights are measured from the top while Unity UV v runs from the bottom, so y
            // becomes 1 minus the bottom edge's fraction.
            return new Rect(startingW / refW, (1.0f - ((startingH + h) / refH)), w / refW, h / refH);
        }

        /// <summary>
        /// Returns the art file for a framing, or null when the framing or its art is unknown, with
        /// a warning only in the second case.
        /// </summary>
        public string GetFilename(GUID framing)
        {
            if (framing == GUID.Invalid || !FramingByGuid.ContainsKey(framing))
            {
                return null;
            }

            var framingData = FramingByGuid[framing];
            var artData = GetArtData(framingData.art);
            if (!XDebug.VerifyWarn(artData != null))
            {
                return null;
            }

            return artData.file;
        }

        /// <summary>
        /// Core framing-to-UV step that all the SetMaterial methods use. Outputs stay zero and the
        /// result is false when the framing or its art cannot be found. The reference size comes
        /// from the art's full size and not from tex, so a reduced-size texture still maps to the
        /// same region.
        /// </summary>
        public bool GetMaterialOffsetScale( Texture2D tex, GUID framing, float inverseAspectRatio, out Vector2 offset, out Vector2 scale )
        {
            offset = Vector2.zero;
            scale = Vector2.zero;
            FramingData framingData = null;
            if (!XDebug.VerifyWarn(framing != GUID.Invalid && FramingByGuid.TryGetValue(framing, out framingData)))
            {
                return false;
            }

            var artData = GetArtData(framingData.art);
            if (!XDebug.VerifyWarn(artData != null))
            {
                return false;
            }

            // A missing full width or height is taken from XMath.GetPowerOfTwoCeiling of the other
            // side; the texture's own size is the last resort, below.
            float refW = artData.fullw > 0.0f ? artData.fullw : (artData.fullh > 0.0f ? XMath.GetPowerOfTwoCeiling(artData.fullh) : 0.0f);
            float refH = artData.fullh > 0.0f ? artData.fullh : (artData.fullw > 0.0f ? XMath.GetPowerOfTwoCeiling(artData.fullw) : 0.0f);

            // If we're missing the full size of our texture rebuild it from original texture
            if (refW <= 0.0f || refH <= 0.0f)
            {
                // Falls back to the loaded texture's size for any dimension that is still unknown,
                // which can stretch the framing.
                XDebug.LogWarning("Art error on {0}: missing full width or height (possible streching).", artData.name);
                refW = refW > 0.0f ? refW : tex.width;
                refH = refH > 0.0f ? refH : tex.height;
            }

            // get starting UVs
            float startingW = framingData.x;
            float startingH = framingData.y;

            // if it hasn't been set then we can't continue, we need to be given a width that we want the portion of the image fit into
            float w = framingData.w;

            float h, w2;
            // A zero framing width means none is stored, so the widest region is taken that fits
            // both the width left after x and the height left after y. Example: refW 1024, refH
            // 512, start (100,0), inverse ratio 0.5 gives RHS1 924 and RHS2 1024, so w is 924 and
            // h is 462.
            if (w == 0)
            {
                inverseAspectRatio = inverseAspectRatio > 0.01f ? inverseAspectRatio : 1.0f;
                float RHS1 = (refW - startingW); // = [UV SW] x [UV W]
                float RHS2 = Mathf.Ceil((refH - startingH) / inverseAspectRatio); // = [UV SH] x [UV W]
                w = Mathf.Min(RHS1, RHS2);
                w2 =  w;
                h = XMath.Abs(w2) * inverseAspectRatio;
            }
            else if (inverseAspectRatio < 0.01f)
            {
                // An inverse ratio below 0.01 keeps the stored width and takes the full reference
                // height.
                w2 = w;
                h = refH;
            }
            else
            {
                w2 = w;
                h = XMath.Abs(w2) * inverseAspectRatio;
            }
            // Scale is the framing's share of the reference size. Example: w2 512 over refW 1024
            // gives sx 0.5.
            float sx = w2 / refW;
            float sy = h / refH;

            scale = new Vector2(sx, sy);
            offset.x = startingW / refW;
            // Flipped vertically for the same top-versus-bottom origin reason as in GetUVRect.
            offset.y = (1.0f - ((startingH + h) / refH));
            return true;
        }

        /// <summary>
        /// Leaves the material unchanged when the framing cannot be resolved.
        /// </summary>
        public void SetMaterialOffsetScale(Material material, Texture2D tex, GUID framing, float inverseAspectRatio = 1.0f)
        {
            Vector2 framingOffset;
            Vector2 framingScale;
            if (!GetMaterialOffsetScale(tex, framing, inverseAspectRatio, out framingOffset, out framingScale))
            {
                return;
            }

            material.mainTextureOffset = framingOffset;
            material.mainTextureScale = framingScale;
        }

        /// <summary>
        /// GUID.Invalid means show the whole texture, with offset zero and scale one. A valid but
        /// unresolvable framing returns before the texture is assigned.
        /// </summary>
        public void SetMaterialTextureOffsetScale(Material material, Texture2D tex, GUID framing, float inverseAspectRatio = 1.0f)
        {
            Vector2 framingOffset;
            Vector2 framingScale;
            if (framing != GUID.Invalid)
            {
                if (!GetMaterialOffsetScale(tex, framing, inverseAspectRatio, out framingOffset, out framingScale))
                {
                    return;
                }
            }
            else
            {
                framingOffset = Vector2.zero;
                framingScale = Vector2.one;
            }

            material.mainTexture = tex;
            material.mainTextureOffset = framingOffset;
            material.mainTextureScale = framingScale;
        }

        /// <summary>
        /// Same as the overload above, but writes to the texture property given by nameID instead
        /// of the main texture.
        /// </summary>
        public void SetMaterialOffsetScale(int nameID, Material material, Texture2D tex, GUID framing, float inverseAspectRatio = 1.0f)
        {
            Vector2 framingOffset;
            Vector2 framingScale;
            if (!GetMaterialOffsetScale(tex, framing, inverseAspectRatio, out framingOffset, out framingScale))
            {
                return;
            }

            material.SetTextureOffset(nameID, framingOffset);
            material.SetTextureScale(nameID, framingScale);
        }

        public void SetMaterialTextureOffsetScale(int nameID, Material material, Texture2D tex, GUID framing, float inverseAspectRatio = 1.0f)
        {
            Vector2 framingOffset;
            Vector2 framingScale;
            if (framing != GUID.Invalid)
            {
                if (!GetMaterialOffsetScale(tex, framing, inverseAspectRatio, out framingOffset, out framingScale))
                {
                    return;
                }
            }
            else
            {
                framingOffset = Vector2.zero;
                framingScale = Vector2.one;
            }

            material.SetTexture(nameID, tex);
            material.SetTextureOffset(nameID, framingOffset);
            material.SetTextureScale(nameID, framingScale);
        }

        /// <summary>
        /// A property block sets per-renderer values without instancing the material. The block is
        /// read first so other properties already on the renderer are kept.
        /// </summary>
        public void SetMaterialTextureOffsetScalePropertyBlock(Renderer renderer, Texture2D tex, GUID framing, float inverseAspectRatio = 1.0f)
        {
            if (!XDebug.VerifyWarn(tex != null))
            {
                return;
            }

            Vector2 framingOffset;
            Vector2 framingScale;
            if (framing != GUID.Invalid)
            {
                if (!GetMaterialOffsetScale(tex, framing, inverseAspectRatio, out framingOffset, out framingScale))
                {
                    return;
                }
            }
            else
            {
                framingOffset = Vector2.zero;
                framingScale = Vector2.one;
            }

            MaterialPropertyBlock sMaterialPropertyBlock = TempObject.MaterialPropertyBlock;
            renderer.GetPropertyBlock( sMaterialPropertyBlock );
            sMaterialPropertyBlock.SetTexture("_MainTex", tex);
            // _MainTex_ST packs scale into xy and offset into zw, Unity's layout for texture
            // tiling and offset.
            sMaterialPropertyBlock.SetVector("_MainTex_ST", new Vector4(framingScale.x, framingScale.y, framingOffset.x, framingOffset.y));
            renderer.SetPropertyBlock(sMaterialPropertyBlock);
        }

        /// <summary>
        /// Read-modify-write on the shared scratch block, so other per-renderer overrides survive.
        /// </summary>
        public void SetGrayscale(Renderer renderer, float gray)
        {
            MaterialPropertyBlock sMaterialPropertyBlock = TempObject.MaterialPropertyBlock;
            renderer.GetPropertyBlock(sMaterialPropertyBlock);
            sMaterialPropertyBlock.SetFloat("_Grayscale", gray);
            renderer.SetPropertyBlock(sMaterialPropertyBlock);
        }


        // ------------------------------------------------------------------

        public bool CompareSource(GUID a, GUID b)
        {
            // Two invalid GUIDs count as the same source; otherwise both framings must exist.
            // Framings that crop different rectangles of one art entry still compare equal,
            // because only the art names are compared, with the default string.Compare.
            if (a == GUID.Invalid && b == GUID.Invalid)
            {
                return true;
            }

            if (a == GUID.Invalid || b == GUID.Invalid || !FramingByGuid.ContainsKey(a) || !FramingByGuid.ContainsKey(b))
            {
                return false;
            }

            return string.Compare(FramingByGuid[a].art, FramingByGuid[b].art) == 0;
        }

        public bool ContainsFraming(GUID guid)
        {
            return FramingByGuid.ContainsKey(guid);
        }


        // ------------------------------------------------------------------

        public GUID LookupIntro( GUID portrait, bool left, out bool flip, out Vector2 offs, out Vector2 scale )
        {
            // An unknown portrait is warned about and returns the portrait itself, no flip, zero
            // offset and scale (1,1). For the right side, IntroRight is used when valid and
            // IntroLeft otherwise.
            IntroData data;
            if (!XDebug.VerifyWarn(IntroByGuid.TryGetValue(portrait, out data)))
            {
                flip = false;
                offs = Vector2.zero;
                scale = Vector3.one;
                return portrait;
            }

            scale = new Vector2(data.Scale.x, data.Scale.y);
            if (left)
            {
                flip = data.FlipLeft;
                offs = data.LeftOffs;
                return data.IntroLeft;
            }
            else
            {
                flip = data.FlipRight;
                offs = data.RightOffs;
                if (data.IntroRight != GUID.Invalid)
                {
                    return data.IntroRight;
                }
                return data.IntroLeft;
            }
        }

        /// <summary>
        /// Like GetFramingGuidFromName, but also reports through Verify when the name is not found.
        /// </summary>
        private GUID getFraming(string name)
        {
            GUID guid = GetFramingGuidFromName(name);
            XDebug.Verify(guid != GUID.Invalid, "ArtDb unable to find framing for {0}", name);
            return guid;
        }

        /// <summary>
        /// Each intro entry must resolve its portrait and left names; a right name is optional and
        /// defaults to the left GUID. An entry with any unresolved name is skipped as a whole. Two
        /// entries for the same portrait would make IntroByGuid.Add throw. The checksum is taken
        /// after the intro table is filled and before the background framings are set.
        /// </summary>
        private void PostProcess(List<TempIntroData> introLookup)
        {
            if (XDebug.Verify(introLookup != null))
            {
                foreach (var data in introLookup)
                {
                    GUID guid = GetFramingGuidFromName(data.Portrait);
                    if (!XDebug.Verify(guid != GUID.Invalid, "Intro lookup: Failed to find framing [{0}]", data.Portrait))
                    {
                        continue;
                    }

                    GUID introGuid = GetFramingGuidFromName(data.IntroLeft);
                    if (!XDebug.Verify(introGuid != GUID.Invalid, "Intro lookup: Failed to find framing [{0}]", data.IntroLeft))
                    {
                        continue;
                    }

                    GUID rightGuid = introGuid;
                    if (!string.IsNullOrEmpty(data.IntroRight))
                    {
                        rightGuid = GetFramingGuidFromName(data.IntroRight);
                        if (!XDebug.Verify(rightGuid != GUID.Invalid, "Intro lookup: Failed to find framing [{0}]", data.IntroRight))
                        {
                            continue;
                        }
                    }

                    var dataObject = new IntroData();
                    dataObject.Portrait = guid;
                    dataObject.IntroLeft = introGuid;
                    dataObject.IntroRight = rightGuid;
                    dataObject.FlipLeft = data.FlipLeft;
                    dataObject.FlipRight = data.FlipRight;
                    dataObject.Scale = data.Scale;
                    dataObject.LeftOffs = data.LeftOffs;
                    dataObject.RightOffs = data.RightOffs;
                    IntroByGuid.Add(guid, dataObject);
                }
            }

            Checksum = BrisaTec.Util.CRC32.AddObject( this );
            XDebug.Log("ArtDb count: {0}   FramingDb count: {1}   IntroDb count: {2}   crc: {3:x}", ArtByGuid.Count, FramingByGuid.Count, IntroByGuid.Count, Checksum);
            DeckManagerBackgroundFraming = getFraming("deckmanager_background");
            BrawlBackgroundFraming = getFraming("brawl_background");
            StoreBackgroundFraming = getFraming("store_background");
            ChestBackgroundFraming = getFraming("chest_background");
            PacksBackgroundFraming = getFraming("packs_background");
            DailyMissionsBackgroundFraming = getFraming("dailymissions_background");
            LevelRewardsBackgroundFraming = getFraming("levelrewards_background");
            AchievementsBackgroundFraming = getFraming("achievements_background");
            GauntletBackgroundFraming = getFraming("gauntlet_background");
            PvpBackgroundFraming = getFraming("pvp_background");
            PuzzleBackgroundFraming = getFraming("puzzle_background");
        }
    }
}
