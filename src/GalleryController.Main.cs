#if !CCG_EXCLUDE_DEDICATED_SERVER

using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BrisaTec;
using BrisaTec.Util;
using Moona;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Debug = BrisaTec.XDebug;

namespace BrisaTec.Ccg
{
	public class GalleryController : SceneSingleton<GalleryController>
	{
		/// <summary>
		/// The frame around the Gallery art.
		/// </summary>
		public LerpToggle GalleryFrame;
		public MeshRenderer GalleryArt;
		public Canvas Canvas;
		public TextMeshProUGUI ArtistName;
		public TextMeshProUGUI Title;

		public Camera overlayCamera;

		public Button LeftButton;
		public Button RightButton;

		private Coroutine GalleryFullArtCoroutine;
		private Coroutine GalleryArtMatchArtMeshUVCoroutine;

		private UnityWebRequest GalleryArtHeadRequest;
		private UnityWebRequest GalleryArtGetRequest;

		public IGalleryCard CurrentCard { get; private set; }
		public bool IsActive => CurrentCard != null;

		public System.Action OnEnabledCallback { get; set; }
		public System.Action OnDisabledCallback { get; set; }
		public System.Action OnGalleryEndFinished { get; set; }

		private int OriginalArtMeshLayer;
		private bool ColliderEnabled;
		private bool GalleryButtonColliderEnabled;
		private Material overrideMaterial;
		private Material oldMaterial;

		private bool animImmediate;

		private System.Action onGalleryPrev;
		private System.Action onGalleryNext;

		public System.Action OnGalleryPrev
		{
			get { return onGalleryPrev; }
			set
			{
				onGalleryPrev = value;
				LeftButton.SetGameObjectActive(onGalleryPrev != null);
			}
		}
		public System.Action OnGalleryNext
		{
			get { return onGalleryNext; }
			set
			{
				onGalleryNext = value;
				RightButton.SetGameObjectActive(onGalleryNext != null);
			}
		}

		private void Start()
		{
			if(XDebug.Verify((GalleryArt != null)))
			{
				LerpToggle GalleryArtLerp = GalleryArt.GetComponent<LerpToggle>();
				if(XDebug.Verify((GalleryArtLerp != null)))
				{
					GalleryArtLerp.OnLerpComplete += OnGalleryMeshLerp;
				}
			}

			if(XDebug.Verify((GalleryFrame != null)))
			{
				GalleryFrame.gameObject.SetActive(false);
				GalleryFrame.OnLerpComplete += OnGalleryFrameLerp;
			}

			if(overlayCamera == null)
			{
				var overlay = GameObjectUtil.SlowFindByNameIncludeInactive("OverlayCamera");
				overlayCamera = (overlay != null)
					? overlay.GetComponent<Camera>()
					: null;

				XDebug.VerifyWarn(
					(overlayCamera != null),
					"GalleryController could not find OverlayCamera");
			}

			LeftButton.SetGameObjectActive(onGalleryPrev != null);
			RightButton.SetGameObjectActive(onGalleryNext != null);
		}

		private void Update()
		{
			if(Application.isFocused && ModalStates.Instance.IsActive(ModalState.Gallery) && CurrentCard != null)
			{
				handleInput();
			}
		}

		public void ClickGalleryPrev()
		{
			OnGalleryPrev?.Invoke();
		}

		public void ClickGalleryNext()
		{
			OnGalleryNext?.Invoke();
		}

		private void handleInput()
		{
			bool zoomOut = false;
			if(Input.GetAxis("Mouse ScrollWheel") < 0)
			{
				zoomOut = true;
			}
			if(Input.GetKeyDown(KeyCode.Space))
			{
				zoomOut = true;
			}

			if(zoomOut)
			{
				ModalStates.Instance.Clear(ModalState.Gallery);
			}
		}

		public override void OnDestroy()
		{
			GameObjectUtil.SafeDestroyMaterial(ref overrideMaterial);
			if(GalleryArt != null)
			{
				LerpToggle GalleryArtLerp = GalleryArt.GetComponent<LerpToggle>();
				if(XDebug.Verify((GalleryArtLerp != null)))
				{
					GalleryArtLerp.OnLerpComplete -= OnGalleryMeshLerp;
				}
			}

			base.OnDestroy();
		}

		public void Enable(BaseEditorCard card, string title = null, bool immediate = false)
		{
			Enable(new EditorGalleryCard(card), title, immediate);
		}

		public void Enable(BaseCard card, string title = null, bool immediate = false)
		{
			Enable(new GalleryCard(card), title, immediate);
		}

		public void Enable(IGalleryCard card, string title = null, bool immediate = false)
		{
			if(!XDebug.Verify(!IsActive))
			{
				return;
			}

			AudioData.Instance.GameplayCardZoom?.Play2D();

			AnimPath.Cancel(card.ArtMesh.gameObject);
			AnimPath.Cancel(GalleryFrame.gameObject);

			GameDatabase.UIData uiData = GameDatabase.Instance.uiData;

			ModalStates.Instance.Set(ModalState.Gallery, null,
				OnGalleryEnd);

			card.OnGalleryShow(true);
			CurrentCard = card;

			GUID framingGuid = card.Framing;
			MeshRenderer sourceRenderer = card.ArtMesh;

			var artData = ArtDatabase.Instance.GetArtDataFromFraming(framingGuid, card.Name);
			if(!XDebug.Verify(artData != null))
			{
				return;
			}

			animImmediate = immediate;

			sourceRenderer.transform.SetParent(overlayCamera.transform, true);

			OriginalArtMeshLayer = sourceRenderer.gameObject.layer;
			sourceRenderer.gameObject.layer = Layers.AboveOverlay;

			ColliderEnabled = card.Collider != null ? card.Collider.enabled : false;
			if(ColliderEnabled)
			{
				card.Collider.enabled = false;
			}

			GalleryButtonColliderEnabled = card.GalleryButtonCollider != null ? card.GalleryButtonCollider.enabled : false;
			if(GalleryButtonColliderEnabled)
			{
				card.GalleryButtonCollider.enabled = false;
			}

			setArtMaterial(sourceRenderer, card);

			// Set the gallery frame position / rotation / scale then lerp


			const float zFightEpsilon = 0.1f;

			var normal = sourceRenderer.transform.rotation * Vector3.forward;
			var parent = GalleryFrame.transform.parent;
			GalleryFrame.transform.position = sourceRenderer.transform.position + (normal * zFightEpsilon);
			GalleryFrame.transform.rotation = sourceRenderer.transform.rotation;
			GalleryFrame.transform.localScale = sourceRenderer.transform.lossyScale;

			GalleryFrame.TransitionSec = animImmediate ? 0f : uiData.GalleryZoomSec;
			GalleryFrame.gameObject.SetActive(true);
			GalleryFrame.LerpTo(1);

			Plane pickerPlane = new Plane(normal, card.Transform.position + (normal * -zFightEpsilon));
			Plane artTarget = new Plane(normal, card.Transform.position + (normal * -zFightEpsilon * 2f));

			float pickerDist = Mathf.Abs(pickerPlane.GetDistanceToPoint(overlayCamera.transform.position));
			float artDist = Mathf.Abs(artTarget.GetDistanceToPoint(overlayCamera.transform.position));

			Vector3 artPosWorldSpace = overlayCamera.transform.position + (overlayCamera.transform.rotation * Vector3.forward * pickerDist);
			Vector3 framePosWorldSpace = overlayCamera.transform.position + (overlayCamera.transform.rotation * Vector3.forward * artDist);

			float artWorldToInverseAR = (float)artData.fullw / artData.fullh;
			float screenInverseAR = (float)Screen.width / Screen.height;

			float artPlaneHeightWorldSpace = 2f * artDist * Mathf.Tan(overlayCamera.fieldOfView * 0.5f * Mathf.Deg2Rad);
			float artPlaneWidthWorldSpace = 2f * pickerDist * Mathf.Tan(overlayCamera.fieldOfView * 0.5f * Mathf.Deg2Rad);

			bool fitWidth = artWorldToInverseAR > screenInverseAR;
			Vector3 frameScale, artScale;
			Transform artMeshParent;
			Material artMaterial;
			if(fitWidth)
			{
				float artScreenSpaceWidthWorldSpaceAtDist = artPlaneHeightWorldSpace * screenInverseAR;
				float artScreenSpaceHeightWorldSpaceAtDist = (artPlaneHeightWorldSpace * screenInverseAR) / artWorldToInverseAR;

				Vector3 artPosRightWorldSpace = framePosWorldSpace + (overlayCamera.transform.rotation * Vector3.right * artScreenSpaceWidthWorldSpaceAtDist / 2f);
				float maxUVScaleWidthPercent = (GetArtRightFromFrameRight(artPosRightWorldSpace, artTarget) - framePosWorldSpace).magnitude / (artPosRightWorldSpace - framePosWorldSpace).magnitude;
				artScale = new Vector3(artScreenSpaceWidthWorldSpaceAtDist, artScreenSpaceHeightWorldSpaceAtDist, 1f) * maxUVScaleWidthPercent;
				frameScale = new Vector3(artPlaneWidthWorldSpace * screenInverseAR, (artPlaneWidthWorldSpace * screenInverseAR) / artWorldToInverseAR);
			}
			else
			{
				float artScreenSpaceWidthWorldSpaceAtDist = artPlaneHeightWorldSpace;
				float artScreenSpaceHeightWorldSpaceAtDist = artPlaneHeightWorldSpace * artWorldToInverseAR;

				Vector3 artPosTopWorldSpace = framePosWorldSpace + (overlayCamera.transform.rotation * Vector3.up * artScreenSpaceWidthWorldSpaceAtDist / 2f);
				float maxUVScaleHeightPercent = (GetArtTopFromFrameTop(artPosTopWorldSpace, artTarget) - framePosWorldSpace).magnitude / (artPosTopWorldSpace - framePosWorldSpace).magnitude;
				artScale = new Vector3(artScreenSpaceHeightWorldSpaceAtDist, artScreenSpaceWidthWorldSpaceAtDist, 1f) * maxUVScaleHeightPercent;
				frameScale = new Vector3(artPlaneWidthWorldSpace * artWorldToInverseAR, artPlaneWidthWorldSpace);
			}

			CancelGalleryFullArtCoroutine();
			MonoBehaviourUtil.SafeStartCoroutine(this, ref GalleryFullArtCoroutine,
				GalleryFullArt(framingGuid, sourceRenderer, fitWidth));


			if(XDebug.Verify(ArtistName != null))
			{
				ArtistName.text = !string.IsNullOrEmpty(artData.artist) ? Localization.Get(artData.artist) : string.Empty;
			}

			if(XDebug.Verify(Title != null))
			{
				Title.text = title ?? string.Empty;
			}

			// Perform animation of the art mesh

			Vector2 artUV = Vector2.zero;
			Vector2 artUvScale = Vector2.one;

			Transform artMeshTransform = sourceRenderer.transform;
			artMeshParent = artMeshTransform;
			artMaterial = sourceRenderer.material;

			AnimPath.Animate(sourceRenderer.gameObject,
				new[]
				{
					new AnimPath.Node(
						artMeshTransform.position,
						artMeshTransform.rotation,
						artMeshTransform.lossyScale,
						artMaterial.mainTextureOffset,
						artMaterial.mainTextureScale),
					new AnimPath.Node(
						framePosWorldSpace,
						overlayCamera.transform.rotation,
						artScale,
						artUV,
						artUvScale,
						animImmediate ? 0f : uiData.GalleryZoomSec)
				},
				() =>
				{
					var card1 = CurrentCard;

					if(Canvas != null)
					{
						Canvas.SetGameObjectActive(true);
					}

					if(card1 != null)
					{
						card1.ShowCard(0f);
					}
				}
			);

			AnimPath.Animate(GalleryFrame.gameObject,
				new[]
				{
					new AnimPath.Node(
						artPosWorldSpace,
						overlayCamera.transform.rotation,
						frameScale,
						animImmediate ? 0f : uiData.GalleryZoomSec)
				}
			);

			if(OnEnabledCallback != null)
			{
				OnEnabledCallback();
			}
		}

		private void setArtMaterial(MeshRenderer renderer, IGalleryCard card)
		{
			if(!XDebug.Verify(renderer.material != null))
			{
				return;
			}

			if(!XDebug.Verify(GameDatabase.Instance.uiData.ArtMaterial != null))
			{
				return;
			}

			if(overrideMaterial == null)
			{
				overrideMaterial = Object.Instantiate(GameDatabase.Instance.uiData.ArtMaterial);
			}

			oldMaterial = renderer.material;

			overrideMaterial.mainTexture = oldMaterial.mainTexture;
			overrideMaterial.mainTextureOffset = oldMaterial.mainTextureOffset;
			overrideMaterial.mainTextureScale = oldMaterial.mainTextureScale;

			renderer.material = overrideMaterial;
		}

		private void revertArtMaterial(MeshRenderer renderer)
		{
			//  No old material means we never replaced it or we are reverting a card that was not replaced
			if(oldMaterial != null)
			{
				renderer.material = oldMaterial;
			}
		}

		private float GalleryFrameBorderPixels
		{
			get { return GameDatabase.Instance.uiData.GalleryBorderPoints.PointsToPixels(); }
		}

		private Vector3 GetArtTopFromFrameTop(Vector3 frameTop, Plane artPlane)
		{
			var screenPixels = new Vector2(0f, -GalleryFrameBorderPixels);

			Vector3 artTop;
			OffsetByCameraPixels(overlayCamera, artPlane, frameTop, screenPixels, out artTop);

			return artTop;
		}

		private Vector3 GetFrameTopFromArtTop(Vector3 artTop, Plane artPlane)
		{
			var screenPixels = new Vector2(0f, GalleryFrameBorderPixels);
			Vector3 frameTop;
			OffsetByCameraPixels(overlayCamera, artPlane, artTop, screenPixels, out frameTop);
			return frameTop;
		}

		private Vector3 GetFrameRightFromArtRight(Vector3 artRight, Plane artPlane)
		{
			var screenPixels = new Vector2(GalleryFrameBorderPixels, 0f);
			Vector3 frameRight;
			OffsetByCameraPixels(overlayCamera, artPlane, artRight, screenPixels, out frameRight);
			return frameRight;
		}

		private Vector3 GetArtRightFromFrameRight(Vector3 frameRight, Plane artPlane)
		{
			var screenPixels = new Vector2(-GalleryFrameBorderPixels, 0f);
			Vector3 artRight;
			OffsetByCameraPixels(overlayCamera, artPlane, frameRight, screenPixels, out artRight);
			return artRight;
		}

		private static bool OffsetByCameraPixels(Camera camera, Plane plane, Vector3 worldPoint, Vector2 screenPixels, out Vector3 offsettedWorldPoint)
		{
			var offsetScreenPoint = camera.WorldToScreenPoint(worldPoint);
			// Offset by pixels
			offsetScreenPoint += (Vector3)screenPixels;

			// Convert new screen point to world point
			var viewRay = camera.ScreenPointToRay(offsetScreenPoint);
			return Raycast(plane, viewRay, out offsettedWorldPoint);
		}

		private static bool Raycast(Plane plane, Ray ray, out Vector3 intercept)
		{
			float dist;
			if(plane.Raycast(ray, out dist))
			{
				intercept = ray.GetPoint(dist);
				return true;
			}
			else
			{
				intercept = default(Vector3);
				return false;
			}
		}

		public void GalleryEnd()
		{
			ModalStates.Instance.Clear(ModalState.Gallery);
		}

		public void GalleryEnd(bool immediate)
		{
			animImmediate = immediate;
			ModalStates.Instance.Clear(ModalState.Gallery);
		}

		public void OnGalleryEnd()
		{
			if(CurrentCard == null)
			{
				return;
			}

			CancelGalleryFullArtCoroutine();
			AnimPath.Cancel(GalleryFrame.gameObject);

			if(Canvas != null)
			{
				Canvas.SetGameObjectActive(false);
			}

			if(CurrentCard.GameObject != null)
			{
				AnimPath.Cancel(CurrentCard.ArtMesh.gameObject);
				CurrentCard.ArtMesh.gameObject.layer = OriginalArtMeshLayer;

				if(ColliderEnabled)
				{
					CurrentCard.Collider.enabled = true;
				}
				if(GalleryButtonColliderEnabled)
				{
					CurrentCard.GalleryButtonCollider.enabled = true;
				}

				CurrentCard.ShowCard(1f);

				restoreArtMeshPosition(CurrentCard,
					animImmediate ? 0f : GameDatabase.Instance.uiData.GalleryZoomSec);
			}
			else
			{
				GalleryArt.transform.SetParent(overlayCamera.transform, false);
				finishedRestoreArtMeshPosition();
			}

			AudioData.Instance.GameplayCardUnzoom.Play2D();

			if(OnDisabledCallback != null)
			{
				OnDisabledCallback();
			}
		}

		private void restoreArtMeshPosition(IGalleryCard card, float transitionSec)
		{
			var artMesh = card.ArtMesh;
			var curTransform = card.ArtMeshParent;
			artMesh.transform.SetParent(curTransform);

			IGalleryCard prefabCard = card.Prefab;
			Vector3 artpos = prefabCard.ArtMesh.transform.localPosition;
			Vector3 artsca = prefabCard.ArtMesh.transform.localScale;
			Quaternion artrot = prefabCard.ArtMesh.transform.localRotation;

			Vector3 pos = curTransform.TransformPoint(artpos);
			Quaternion rot = curTransform.rotation * artrot;
			Vector3 scale = Vector3.Scale(curTransform.lossyScale, artsca);

			Vector2 materialOffset, materialScale;
			Texture2D tex = (Texture2D)artMesh.material.mainTexture;
			GUID framingData = card.Framing;
			ArtDatabase.Instance.GetMaterialOffsetScale(tex, framingData, card.ArtInverseAspectRatio, out materialOffset, out materialScale);

			AnimPath.Animate(artMesh.gameObject, new[] { new AnimPath.Node(artpos, artrot, artsca, materialOffset, materialScale, transitionSec) },
				() =>
				{
					artMesh.transform.localRotation = artrot;
					artMesh.transform.localScale = artsca;
					artMesh.transform.localPosition = artpos;

					GalleryArt.transform.SetParent(overlayCamera.transform, false);

					revertArtMaterial(artMesh);

					finishedRestoreArtMeshPosition();
				},
				AnimPath.PathFlags.CallFinishOnDestroy
					| AnimPath.PathFlags.CallFinishOnDisable
					| AnimPath.PathFlags.CallFinishOnCancel
					| AnimPath.PathFlags.CallFinishOnAppend
					| AnimPath.PathFlags.DisallowAppend
					| AnimPath.PathFlags.DestroyOnDisable
					| AnimPath.PathFlags.PositionLocal
					| AnimPath.PathFlags.RotationLocal
			);

			GalleryArt.GetComponent<LerpToggle>().LerpTo(0);

			MonoBehaviourUtil.SafeStartSingleCoroutine(this,
				ref GalleryArtMatchArtMeshUVCoroutine,
				GalleryArtMatchArtMeshUV(artMesh, materialOffset, materialScale)
			);

			var scale2 = new Vector3(
				scale.x / GalleryFrame.transform.parent.lossyScale.x,
				scale.y / GalleryFrame.transform.parent.lossyScale.y,
				scale.z / GalleryFrame.transform.parent.lossyScale.z);
			GalleryFrame.LerpTo(0f);
			AnimPath.Animate(GalleryFrame.gameObject,
				new[]
				{
					new AnimPath.Node(
						pos + new Vector3(0f, 0f, 0.001f),
						rot,
						scale2,
						transitionSec)
				}
			);
		}

		private void finishedRestoreArtMeshPosition()
		{
			if(CurrentCard != null)
			{
				CurrentCard.OnGalleryShow(false);
				CurrentCard = null;
			}

			if(OnGalleryEndFinished != null)
			{
				OnGalleryEndFinished();
			}
		}

		private void OnGalleryMeshLerp(object sender, LerpCompleteArgs args)
		{
			MonoBehaviourUtil.SafeStopCoroutine(this, ref GalleryArtMatchArtMeshUVCoroutine);
		}

		private void OnGalleryFrameLerp(object sender, LerpCompleteArgs args)
		{
			if(GalleryFrame.TargetConversion == 0.0f)
			{
				GalleryFrame.gameObject.SetActive(false);
			}
		}

		IEnumerator GalleryArtMatchArtMeshUV(MeshRenderer artMesh, Vector2 targetOffset, Vector2 targetScale)
		{
			float startTime = Time.time;
			Vector2 textureOffset;
			Vector2 textureScale;
			do
			{
				if(artMesh == null)
				{
					break;
				}

				textureOffset = artMesh.material.GetTextureOffset("_MainTex");
				textureScale = artMesh.material.GetTextureScale("_MainTex");

				GalleryArt.material.SetTextureOffset("_MainTex", textureOffset);
				GalleryArt.material.SetTextureScale("_MainTex", textureScale);

				if(Time.time > startTime + 10.0f)
				{
					Debug.LogWarning("Gallery zoom didn't reach expected uv: {0} and scale: {1} actual uv: {2} actual scale: {3}", targetOffset, targetScale, textureOffset, textureScale);
					break;
				}

				yield return null;
			} while(textureOffset != targetOffset && textureScale != targetScale);
		}

		private static string GetArtFilename(GUID framingGuid)
		{
			var framingData = ArtDatabase.Instance.FramingByGuid.ValueOrDefault(framingGuid);
			if(framingData != null)
			{
				var artData = ArtDatabase.Instance.GetArtData(framingData.art);
				if(artData != null)
				{
					return artData.file + ".jpg";
				}
			}
			return null;
		}

		private static string GetArtFilenameOnDisk(GUID framingGuid)
		{
			if(ArtDatabase.Instance.FramingByGuid.ContainsKey(framingGuid))
			{
				return string.Format("{0}.dat", framingGuid.ToHexString());
			}
			return null;
		}

		IEnumerator GalleryFullArt(GUID framingGuid, MeshRenderer artMesh, bool isFullArtTouchingSides)
		{
			var framingData = ArtDatabase.Instance.FramingByGuid.ValueOrDefault(framingGuid);
			if(framingData == null)
			{
				yield break;
			}
			var artData = ArtDatabase.Instance.GetArtData(framingData.art);
			if(artData == null)
			{
				yield break;
			}

			//  NOTE: Full art for higher resolution variants we support
			var urlFormat = ClientController.Instance.GameSettings.GalleryUrlFormat ?? "http://203.0.113.100/gallery/{1}.jpg";
			var galleryArtSizes = new[]
			{
				1024,
				2048,
				4096
			};
			float minimumRendScale = 1.15f;

			//  Begin with the highest Art Size
			var guessArtSize = galleryArtSizes.Last();

			//  Go through all the sizes and subject them to the provided thresholds
			var virtualRenderWidth = Screen.width;
			if(!isFullArtTouchingSides)
			{
				//  Calculate virtual width of card art if they are scaled to the height of the screen
				var inverseAspectRatio = (float)artData.fullw / artData.fullh;
				virtualRenderWidth = (int)(Screen.height * inverseAspectRatio);
			}
			for(var i = galleryArtSizes.Length - 1; i >= 0; --i)
			{
				if((float)virtualRenderWidth < galleryArtSizes[i] * minimumRendScale)
				{
					guessArtSize = galleryArtSizes[i];
				}
			}

			var filename = GetArtFilename(framingGuid);
			if(filename == null)
			{
				yield break;
			}

			string url;
			try
			{
				url = string.Format(urlFormat, guessArtSize, filename);
			}
			catch(System.FormatException e)
			{
				Debug.LogWarning("Failed to format Gallery URL {0} {1} {2}: {3}", urlFormat, guessArtSize, filename, e);
				yield break;
			}
			try
			{
				GalleryArtHeadRequest = UnityWebRequest.Head(url);
				yield return GalleryArtHeadRequest.SendWebRequest();

				if(GalleryArtHeadRequest.isNetworkError)
				{
					Debug.LogWarning("Failed to send HTTP HEAD to {0}: {1}", url, GalleryArtHeadRequest.error);
					yield break;
				}
				if(GalleryArtHeadRequest.responseCode < 200 || GalleryArtHeadRequest.responseCode >= 300)
				{
					Debug.LogWarning("HTTP HEAD to {0} returned status code: {1} headers: {2}", url, GalleryArtHeadRequest.responseCode, FormatHeaders(GalleryArtHeadRequest.GetResponseHeaders()));
					yield break;
				}

				Texture2D texture = null;
				string localPath = GetGalleryPath(framingGuid, guessArtSize);
				if(!IsCachedGalleryArtCurrent(localPath, GalleryArtHeadRequest, out texture))
				{
					GalleryArtGetRequest = UnityWebRequestTexture.GetTexture(url);
					yield return GalleryArtGetRequest.SendWebRequest();
					var downloadHandler = GalleryArtGetRequest.downloadHandler as DownloadHandlerTexture;
					if(XDebug.Verify(downloadHandler != null))
					{
						System.DateTime lastModifiedTime;
						bool hastLastModifiedTime = TryGetLastModified(GalleryArtGetRequest, out lastModifiedTime);

						// Wait for download to finish, but even if it takes longer, UnityWebRequest can be done with isDone
						// before the downloader has finished using the data. We check isDone explicitly in case the
						// downloader goes bad.
						while(!downloadHandler.isDone && !GalleryArtGetRequest.isDone)
						{
							Debug.Log("Waiting for downloader to finish downloading {0}", url);
							yield return null;
						}

						if(GalleryArtGetRequest.isHttpError)
						{
							Debug.LogWarning("Failed to send HTTP GET to {0}: {1}, code: {2}", url, GalleryArtGetRequest.error, GalleryArtGetRequest.responseCode);
							yield break;
						}
						if(GalleryArtGetRequest.responseCode < 200 || GalleryArtGetRequest.responseCode >= 300)
						{
							Debug.LogWarning("HTTP GET to {0} returned status code: {1} headers: {2}", url, GalleryArtGetRequest.responseCode, FormatHeaders(GalleryArtGetRequest.GetResponseHeaders()));
							yield break;
						}

						texture = downloadHandler.texture;

						FileSystem.VerifyDirectoryExists(FileSystem.GetDirectoryFromFilePath(localPath));

						byte[] magic = { (byte)'m', (byte)'y', (byte)'t', (byte)'h' };
						var bytes = FileSystem.Compress(downloadHandler.data, 0, -1, magic);
						if(bytes != null)
						{
							Debug.Log("Writing texture to disk:" + localPath);
							var writer = new BufferedStream(new FileStream(localPath, FileMode.OpenOrCreate, FileAccess.Write));
							writer.BeginWrite(bytes, 0, bytes.Length, (asyncResult) =>
							{
								writer.EndWrite(asyncResult);
								writer.Close();
								if(hastLastModifiedTime)
								{
									FileSystem.GetFileInfo(localPath).LastWriteTimeUtc = lastModifiedTime;
								}
							}, null);
						}
					}
				}
				else
				{
					Debug.Log("Loaded texture from disk:" + localPath);
				}

				if(texture != null)
				{
					if(GalleryArt.material.mainTexture != null)
					{
						Destroy(GalleryArt.material.mainTexture);
					}

					texture.wrapMode = UnityEngine.TextureWrapMode.Clamp;
					GalleryArt.material.mainTexture = texture;

					//  Move the Art Mesh to be a child of the card's art mesh.
					GalleryArt.gameObject.layer = artMesh.gameObject.layer;
					GalleryArt.transform.SetParent(artMesh.transform, false);

					GalleryArt.gameObject.SetActive(true);

					var mro = GalleryArt.GetComponent<LerpToggle>();
					mro.ConversionProportion = 0f;
					mro.LerpTo(1.0f);

					MonoBehaviourUtil.SafeStartSingleCoroutine(this,
						ref GalleryArtMatchArtMeshUVCoroutine,
						GalleryArtMatchArtMeshUV(artMesh, Vector2.zero, Vector2.one)
					);
				}
			}
			finally
			{
				if(GalleryArtHeadRequest != null)
				{
					GalleryArtHeadRequest.Dispose();
					GalleryArtHeadRequest = null;
				}
				if(GalleryArtGetRequest != null)
				{
					GalleryArtGetRequest.Dispose();
					GalleryArtGetRequest = null;
				}
			}

			GalleryFullArtCoroutine = null;
		}

		private bool IsCachedGalleryArtCurrent(string localPath, UnityWebRequest headRequest, out Texture2D texture)
		{
			texture = null;

			string contentLength = headRequest.GetResponseHeader("content-length");

			int serverContentLength;
			if(!int.TryParse(contentLength, out serverContentLength))
			{
				Debug.LogWarning("Failed to parse content-length {0} as int in HTTP HEAD to {1}", contentLength, headRequest.url);
				return false;
			}

			System.DateTime lastModifiedTime;
			if(!TryGetLastModified(headRequest, out lastModifiedTime))
			{
				return false;
			}

			if(FileSystem.FileExists(localPath))
			{
				var localFileInfo = FileSystem.GetFileInfo(localPath);
				if(lastModifiedTime > localFileInfo.LastWriteTimeUtc)
				{
					return false;
				}

				var bytes = FileSystem.ReadAllBytes(localPath);
				if(bytes == null || bytes.Length < 4)
				{
					return false;
				}
				if(bytes[0] != 'm' || bytes[1] != 'y' || bytes[2] != 't' || bytes[3] != 'h')
				{
					return false;
				}
				bytes = FileSystem.Decompress(bytes, 4);

				if(bytes == null)
				{
					return false;
				}

				if(serverContentLength == bytes.Length)
				{
					texture = new Texture2D(2, 2);
					texture.LoadImage(bytes);
					return texture != null;
				}
			}

			return false;
		}
		private string GetGalleryPath(GUID framingGuid, int resolution)
		{
			var filename = GetArtFilenameOnDisk(framingGuid);
			if(filename != null)
			{
				return FileSystem.PathCombine(
					FileSystem.PersistentDataPath,
					"Gallery",
					resolution.ToString(),
					filename);
			}
			return null;
		}

		private static bool TryGetLastModified(UnityWebRequest request, out System.DateTime lastModifiedTime)
		{
			lastModifiedTime = default(System.DateTime);

			string lastModifiedString = request.GetResponseHeader("last-modified");
			if(!string.IsNullOrEmpty(lastModifiedString))
			{
				if(System.DateTime.TryParse(lastModifiedString, out lastModifiedTime))
				{
					return true;
				}
				else
				{
					Debug.LogWarning("Failed to parse last-modified: {0} as DateTime in HTTP {1} to {2}", lastModifiedString, request.method, request.url);
				}
			}

			return false;
		}

		private string FormatHeaders(Dictionary<string, string> headers)
		{
			var sb = new System.Text.StringBuilder();
			if(XDebug.Verify(headers != null))
			{
				List<KeyValuePair<string, string>> sortedHeaders = new List<KeyValuePair<string, string>>(headers);
				sortedHeaders.Sort(Algorithm.KeyValueCompare);
				bool isFirst = true;

				foreach(var kvp in sortedHeaders)
				{
					if(!isFirst)
					{
						sb.Append(", ");
					}
					sb.AppendFormat("\"{0}\": \"{1}\"", kvp.Key, kvp.Value);
					isFirst = false;
				}
			}

			return sb.ToString();
		}

		private void CancelGalleryFullArtCoroutine()
		{
			MonoBehaviourUtil.SafeStopCoroutine(this, ref GalleryFullArtCoroutine);
			SafeAbort(ref GalleryArtHeadRequest);
			SafeAbort(ref GalleryArtGetRequest);
		}

		private void SafeAbort(ref UnityWebRequest request)
		{
			if(request != null)
			{
				if(!request.isDone)
				{
					request.Abort();
				}
				request.Dispose();
				request = null;
			}
		}
	}
}
#endif
