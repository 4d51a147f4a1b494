/*
 * Drives two named float shader properties on this object's Renderer through a
 * MaterialPropertyBlock. Awake resolves the ids. OnEnable and every Update pass each slot to
 * updateValue, which fills a single block, and updateMaterial then applies that block once.
 */
using System;
using UnityEngine;


namespace BrisaTec.Ccg
{
	public class AnimateMaterialPropertyMultiFloat : MonoBehaviour
	{
		public	string	Name0;
		public	float	Value0;

		private int		shaderPropertyId0;
		private float	lastValue0;


		public	string	Name1;
		public	float	Value1;

		private int		shaderPropertyId1;
		private float	lastValue1;


		private Renderer myRenderer;


		protected virtual void Awake()
		{
			myRenderer = GetComponent<Renderer>();

			// An empty name leaves the id at 0, which updateValue treats as an unused slot that is
			// never written.
			shaderPropertyId0 = String.IsNullOrEmpty(Name0) ? 0 : Shader.PropertyToID(Name0);
			// NaN never equals any value, so the first update always writes the slot.
			lastValue0 = float.NaN;

			shaderPropertyId1 = String.IsNullOrEmpty(Name1) ? 0 : Shader.PropertyToID(Name1);
			lastValue1 = float.NaN;
		}


		/// <summary>
		/// The first changed slot fetches the block and copies the renderer's current properties
		/// into it. Later slots reuse that block through ref.
		/// </summary>
		private void updateValue(int shaderPropertyId, float value, ref float lastValue, ref MaterialPropertyBlock materialPropertyBlock)
		{
			if (shaderPropertyId != 0 && lastValue != value)
			{
				// Get existing material block, or create if needed
				if (materialPropertyBlock == null)
				{
					materialPropertyBlock = Util.TempObject.MaterialPropertyBlock;
 
					// Copy existing block properties
					myRenderer.GetPropertyBlock(materialPropertyBlock);
				}

				// Set material property value
				materialPropertyBlock.SetFloat(shaderPropertyId, value);
				
				// Update the last value
				lastValue = value;
			}
		}


		private void OnEnable()
		{
			updateMaterial();
		}


		public void Update()
		{
			updateMaterial();
		}


		private void updateMaterial()
		{
			// The block stays null until a slot changes, so a frame with no changes skips
			// SetPropertyBlock.
			MaterialPropertyBlock materialPropertyBlock = null;

			updateValue(shaderPropertyId0, Value0, ref lastValue0, ref materialPropertyBlock);
			updateValue(shaderPropertyId1, Value1, ref lastValue1, ref materialPropertyBlock);

			// Set the property block
			if (materialPropertyBlock != null)
			{
				myRenderer.SetPropertyBlock(materialPropertyBlock);
			}
		}
	}
}
