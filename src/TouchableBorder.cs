using System.Collections.Generic;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg {
	/// <summary>
	/// A glowing outline around its rect, drawn by a border line renderer, with particles that
	/// run along it while EmitParticles is on.
	/// </summary>
	[RequireComponent(typeof(RectTransform))]
	public class TouchableBorder : MonoBehaviour {
		public TouchableBorderLineRenderer Line;
		public Color Color = Color.white;
		public float LineThickness = 2f;

		bool emitParticles = true;

		public bool EmitParticles {
			get { return emitParticles; }
			set {
				emitParticles = value;
				foreach (ParticleSystem particles in GetComponentsInChildren<ParticleSystem>(true)) {
					if (value)
						particles.Play();
					else
						particles.Stop(true, ParticleSystemStopBehavior.StopEmitting);
				}
			}
		}

		void OnEnable() {
			updateLine();
		}

		void OnRectTransformDimensionsChange() {
			updateLine();
		}

		// The line runs round the rect and back to its first corner.
		void updateLine() {
			if (Line == null)
				return;
			Rect rect = ((RectTransform)transform).rect;
			Line.Color = Color;
			Line.LineThickness = LineThickness;
			Line.Points = new List<Vector2> {
				new Vector2(rect.xMin, rect.yMin),
				new Vector2(rect.xMin, rect.yMax),
				new Vector2(rect.xMax, rect.yMax),
				new Vector2(rect.xMax, rect.yMin),
				new Vector2(rect.xMin, rect.yMin),
			};
		}
	}
}
