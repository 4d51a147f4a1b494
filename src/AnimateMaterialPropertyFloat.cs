using UnityEngine;


namespace BrisaTec.Ccg
{
	public class AnimateMaterialPropertyFloat : MonoBehaviour
	{
		public string	ShaderProperty;

		public float	Value;


		/// <summary>
		/// NaN compares unequal to every float, so the first update always writes the property,
		/// even when Value is zero.
		/// </summary>
		private			float		lastValue = float.NaN;
		private			Renderer	myRenderer;

		private int		shaderPropertyId;


		protected virtual void Awake()
		{
			myRenderer = GetComponent<Renderer>();

			shaderPropertyId = Shader.PropertyToID(ShaderProperty);
		}


		private void OnEnable()
		{
			updateMaterial();
		}


		public void Update()
		{
			updateMaterial();
		}


		/// <summary>
		/// Writes only when Value changes. The block is read back from the renderer first, so other
		/// properties already set on it are kept.
		/// </summary>
		private void updateMaterial()
		{
			if (lastValue != Value)
			{
				// Get existing material block, or create if needed
				MaterialPropertyBlock materialPropertyBlock = Util.TempObject.MaterialPropertyBlock;
 
				// Copy existing block properties
				myRenderer.GetPropertyBlock(materialPropertyBlock);

				// Set material property value
				materialPropertyBlock.SetFloat(shaderPropertyId, Value);
				
				// Set the property block
				myRenderer.SetPropertyBlock(materialPropertyBlock);

				// Update the last value
				lastValue = Value;
			}
		}
	}
}
