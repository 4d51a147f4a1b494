/*
 * Spins this object around one local axis at speed degrees per second, scaled by frame time.
 * OnEnable also applies one step right away.
 */
using UnityEngine;


namespace BrisaTec.Ccg
{
	public class AnimateRotate: MonoBehaviour
	{
		public enum Axis
		{
			X,
			Y,
			Z
		}
		
		public Axis axis;
		public float speed;
		
		
		void OnEnable()
		{
			Update();
		}
		
		
		private void Update()
		{
			switch (axis)
			{
				case Axis.X:
					transform.Rotate(speed * Time.deltaTime, 0, 0);
					break;
				case Axis.Y:
					transform.Rotate(0, speed * Time.deltaTime, 0);
					break;
				case Axis.Z:
					transform.Rotate(0, 0, speed * Time.deltaTime);
					break;
			}
		}
	}
}
