/*
 * Turns an anchor about the world up axis while the pointer is dragged around the ground plane,
 * then lets it coast. While tracking, each frame compares the pointer's hit point on the plane y =
 * 0 with the previous one and turns the anchor by their angle around the origin, weighted by the
 * pointer's distance from it. Once tracking stops, the velocity decays by AngularDrag per second
 * and is clamped to AngularVelocityMax.
 */
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg{
	public class CrucibleCameraOrbitter : MonoBehaviour{
		public Transform Anchor;
		public Transform Target;
		public float AngularVelocity{ get; set; }
		public float AngularDrag;

		[Tooltip("Minimum angular velocity when releasing. Otherwise, stop")]
		public float AngularVelocityReleaseMin;
		public float AngularVelocityMax;

		public float NoPointerTrackDistanceMin;
		public float NoPointerTrackDistanceMax;

		Vector3 lastPointerIntercept;
		bool trackPointerPosition;

		/// <summary>
		/// The intercept is re-read when tracking starts, so the first frame measures from the
		/// current pointer position rather than from where the last drag ended.
		/// </summary>
		public void TrackPointerPosition(bool track){
			if(trackPointerPosition != track){
				trackPointerPosition = track;
				if(track){
					lastPointerIntercept = GetPointerIntercept();
				}
			}
		}

		public void Stop(){
			AngularVelocity = 0;
		}

		void Update(){
			if(trackPointerPosition){
				var pointerIntercept = GetPointerIntercept();
				var lastIntAngle = Mathf.Atan2(lastPointerIntercept.z, lastPointerIntercept.x);
				var sign = Mathf.Sign(Mathf.DeltaAngle(lastIntAngle * Mathf.Rad2Deg, Mathf.Atan2(pointerIntercept.z, pointerIntercept.x) * Mathf.Rad2Deg));
				var frameDeltaAngle = Vector3.Angle(lastPointerIntercept, pointerIntercept) * sign;
				var distance = pointerIntercept.magnitude;
				// Lerp clamps its weight to 0..1, so a pointer within NoPointerTrackDistanceMin of
				// the origin does not turn the anchor; with min 1, max 4 and distance 3, the
				// weight is 0.5.
				var distanceLerp = (distance - NoPointerTrackDistanceMin) / NoPointerTrackDistanceMax;
				var actualFrameDeltaAngle = Mathf.Lerp(0, frameDeltaAngle, distanceLerp);
				AngularVelocity = actualFrameDeltaAngle / Time.deltaTime;
				Anchor.rotation = Quaternion.Euler(0, Anchor.rotation.eulerAngles.y + actualFrameDeltaAngle, 0);
				lastPointerIntercept = GetPointerIntercept();

				if(Mathf.Abs(AngularVelocity) < AngularVelocityReleaseMin){
					AngularVelocity = 0;
				}
			}else if(AngularVelocity != 0){
				var amount = AngularDrag * Time.deltaTime;
				// Drag lowers the speed toward zero and stops it rather than letting it cross
				// zero.
				if(AngularVelocity < amount && AngularVelocity > -amount){
					AngularVelocity = 0;
				}else{
					AngularVelocity -= amount * Mathf.Sign(AngularVelocity);
				}

				AngularVelocity = Mathf.Clamp(AngularVelocity, -AngularVelocityMax, AngularVelocityMax);
				Anchor.Rotate(0, AngularVelocity * Time.deltaTime, 0);
			}
		}

		Vector3 GetPointerIntercept(){
			var ray = Camera.main.ScreenPointToRay(Input.mousePosition);
			var plane = new Plane(Vector3.up, 0);

			float distanceFromRayToIntercept;
			if(plane.Raycast(ray, out distanceFromRayToIntercept)){
				return ray.GetPoint(distanceFromRayToIntercept);
			}

			// A ray that misses the plane yields the origin.
			return Vector3.zero;
		}
	}
}
