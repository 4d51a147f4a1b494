using UnityEngine;


namespace BrisaTec.Ccg
{
	/// <summary>
	/// Subclasses supply the material. The shader id is resolved on enable, so ShaderProperty must
	/// be set before enabling.
	/// </summary>
	public abstract class AnimateShaderFloat : MonoBehaviour
	{
		public string	ShaderProperty;

		public float	Value;
	

		protected abstract Material AnimatingMaterial { get; }


		private int		ShaderPropertyId;
		private float	lastValue = float.NaN;


		protected virtual void OnEnable()
		{
			ShaderPropertyId = Shader.PropertyToID(ShaderProperty);
		}


		public void Update()
		{
			// Check to see if the Value has changed
			if (lastValue != Value)
			{
				// Set the new value
				AnimatingMaterial.SetFloat(ShaderPropertyId, Value);

				// Update the last value
				lastValue = Value;
			}
		}
	}
}
