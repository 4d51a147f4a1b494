/*
 * Turns a pointer click on a log entry's text into the index of the character under the pointer.
 * The click handler first checks that a Text component is set, then runs a hit test. The test maps
 * the click into the text's local space, scales the text's cached glyph quads from generator
 * pixels into local units, and scans them for the quad that contains the point.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class SocialLogEntry : XPanel,
		IPointerUpHandler,
		IPointerDownHandler,
		IPointerClickHandler
	{
		protected override void Awake()
		{
			base.Awake();
			this.gameObject.SetActive( true);
		}
		protected override void Start()
		{
			base.Start();
			// The parent canvas's scale factor sizes the generation settings in generateTextInfo,
			// so until Start runs, Canvas is null and every hit test returns -1.
			Canvas = GetComponentInParent<Canvas>();
			Show( false);
		}

		public Text Text;
		public Image Icon;
		public Button Button;

		private Canvas Canvas { get; set; }

		public SocialNotify Type { get; set; }
		public UInt64 Ticket { get; set; }

		public void OnPointerDown( PointerEventData eventData)
		{
		}
		public void OnPointerUp( PointerEventData eventData)
		{
		}
		public void OnPointerClick( PointerEventData eventData)
		{
			if( XDebug.Verify( this.Text != null))
			{
				generateTextInfo( eventData);
			}
		}

		/// <summary>
		/// Returns -1 when a check fails, when the text is empty, when the click falls outside the
		/// text rectangle, or when no quad contains the point. Otherwise it returns the index of
		/// the last character quad that contains the point, because a later match overwrites an
		/// earlier one.
		/// </summary>
		private int generateTextInfo( PointerEventData eventData)
		{
			if( !XDebug.Verify( this.Canvas != null && this.Text != null && this.Text.text != null && this.Canvas.scaleFactor > 0.01f)
			|| this.Text.text.Length <= 0)
			{
				return -1;
			}

			Vector2 localPosition;
			if( !RectTransformUtility.ScreenPointToLocalPointInRectangle( this.Text.rectTransform, eventData.position, eventData.pressEventCamera, out localPosition))
			{
				return -1;
			}

			var rectSize = new Vector2( this.Text.rectTransform.rect.width * this.Canvas.scaleFactor
										, this.Text.rectTransform.rect.height * this.Canvas.scaleFactor);

			var generationSettings = this.Text.GetGenerationSettings( rectSize);
			if( !XDebug.Verify( generationSettings.scaleFactor > float.Epsilon))
				return -1;

			// Generator vertices are in pixels, so with a scaleFactor of 2 a vertex at x=100 maps
			// to local x=50.
			var unitsPerPixel = (1 / generationSettings.scaleFactor);

			var verts = this.Text.cachedTextGenerator.verts;
			if( !XDebug.Verify( verts != null && verts.Count > 0))
				return -1;

			var indexReturn 	= -1;
			var minPosition 	= new Vector2( float.MaxValue, float.MaxValue);
			var maxPosition 	= new Vector2( float.MinValue, float.MinValue);
			// Each character takes four vertices, and the cap keeps the scan inside both the
			// string and the vertex list. For example, 10 characters with 32 vertices scans 8
			// quads.
			var totalTextVerts 	= Math.Min( this.Text.text.Length, verts.Count / 4);
			for( var textIndex = 0; textIndex < totalTextVerts; ++textIndex)
			{
				// Vertices 0 and 2 are opposite corners of a quad. When they coincide the quad has
				// no area and cannot be hit.
				if( verts[textIndex*4].position == verts[textIndex*4+2].position)
					continue;
				var vertCharMin = verts[textIndex * 4].position * unitsPerPixel;
				var vertCharMax = verts[textIndex * 4 + 2].position * unitsPerPixel;

				minPosition.x = vertCharMin.x.Min( minPosition.x);
				minPosition.y = vertCharMax.y.Min( minPosition.y);
				maxPosition.x = vertCharMax.x.Max( maxPosition.x);
				maxPosition.y = vertCharMin.y.Max( maxPosition.y);

				// In Unity's text generator order, vertex 0 is the top-left corner and vertex 2
				// the bottom-right, so y is bounded below by vertCharMax.y and above by
				// vertCharMin.y.
				if( localPosition.x >= vertCharMin.x && localPosition.x <= vertCharMax.x
				 && localPosition.y >= vertCharMax.y && localPosition.y <= vertCharMin.y)
				{
					indexReturn = textIndex;
				}
			}
			return indexReturn;
		}
	}
}
