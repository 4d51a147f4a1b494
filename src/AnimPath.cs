using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg {
	/// <summary>
	/// Moves a GameObject along a path of nodes. Node times count from the start of the path, so a
	/// node at 0.5 after one at 0.2 takes 0.3 seconds; the path starts from where the object is.
	/// A GameObject runs one path at a time: a new path is appended to the running one unless either
	/// disallows it, in which case it replaces it. The finish action runs once, when the path ends,
	/// and on cancel, disable, destroy or append where the flags ask for it.
	/// </summary>
	public class AnimPath : MonoBehaviour {
		[Flags]
		public enum PathFlags {
			Default = 0,
			CallFinishOnDestroy = 1 << 0,
			CallFinishOnDisable = 1 << 1,
			CallFinishOnCancel = 1 << 2,
			CallFinishOnAppend = 1 << 3,
			DisallowAppend = 1 << 4,
			DestroyOnDisable = 1 << 5,
			EaseIn = 1 << 6,
			EaseOut = 1 << 7,
			EaseInOut = EaseIn | EaseOut,
			PositionLocal = 1 << 8,
			RotationLocal = 1 << 9,
			// Straight-line position and plain lerped rotation, whatever the nodes ask for
			LerpPos = 1 << 10,
			LerpRot = 1 << 11,
		}

		// Which fields a node drives, plus how it moves there
		[Flags]
		public enum FieldFlags {
			None = 0,
			Position = 1 << 0,
			Rotation = 1 << 1,
			Scale = 1 << 2,
			Color = 1 << 3,
			TextureOffset = 1 << 4,
			TextureScale = 1 << 5,
			// Curved position through the neighbouring nodes
			CubicPos = 1 << 6,
			// Eases in and out of the node instead of moving at a constant speed
			Drift = 1 << 7,
		}

		public struct Node {
			public Vector3 position;
			public Quaternion rotation;
			public Vector3 scale;
			public Color color;
			public Vector2 textureOffset;
			public Vector2 textureScale;
			// Seconds from the start of the path
			public float time;
			public FieldFlags fields;
			// When set, the node follows this transform's current position, rotation and scale
			public Transform target;
			// Runs when the path passes the node
			public Action onReached;
			// When set, shapes the move into the node in place of easing
			public AnimationCurve animationCurve;

			public Node(Vector3 pos, float time, FieldFlags flags = FieldFlags.None)
				: this() {
				position = pos;
				this.time = time;
				fields = FieldFlags.Position | flags;
			}

			public Node(Vector3 pos, Quaternion rot, float time, FieldFlags flags = FieldFlags.None)
				: this(pos, time, flags) {
				rotation = rot;
				fields |= FieldFlags.Rotation;
			}

			public Node(Vector3 pos, Quaternion rot, Action onReached, float time, FieldFlags flags = FieldFlags.None)
				: this(pos, rot, time, flags) {
				this.onReached = onReached;
			}

			public Node(Vector3 pos, Quaternion rot, Vector3 sca, float time, FieldFlags flags = FieldFlags.None)
				: this(pos, rot, time, flags) {
				scale = sca;
				fields |= FieldFlags.Scale;
			}

			public Node(Vector3 pos, Quaternion rot, Vector3 sca, Vector2 texOffset, Vector2 texScale, float time = 0f, FieldFlags flags = FieldFlags.None)
				: this(pos, rot, sca, time, flags) {
				textureOffset = texOffset;
				textureScale = texScale;
				fields |= FieldFlags.TextureOffset | FieldFlags.TextureScale;
			}

			public Node(Color color, Vector3 sca, float time, FieldFlags flags = FieldFlags.None)
				: this() {
				this.color = color;
				scale = sca;
				this.time = time;
				fields = FieldFlags.Color | FieldFlags.Scale | flags;
			}

			/// <summary>
			/// Without flags the node follows the transform's position, rotation and scale.
			/// </summary>
			public Node(Transform target, float time, FieldFlags flags = FieldFlags.None)
				: this() {
				this.target = target;
				this.time = time;
				fields = (flags & (FieldFlags.Position | FieldFlags.Rotation | FieldFlags.Scale)) == FieldFlags.None
					? FieldFlags.Position | FieldFlags.Rotation | FieldFlags.Scale | flags
					: flags;
			}
		}

		readonly List<Node> nodes = new List<Node>();
		Node start;
		float elapsed;
		int reached;
		Action finish;
		PathFlags flags;
		bool running;

		// Seconds left until the path ends
		public float FinishTime {
			get { return running && nodes.Count > 0 ? Mathf.Max(0f, nodes[nodes.Count - 1].time - elapsed) : 0f; }
		}

		public static bool IsAnimating(GameObject go) {
			return GetActive(go) != null;
		}

		public static AnimPath GetActive(GameObject go) {
			if (go == null)
				return null;
			AnimPath path = go.GetComponent<AnimPath>();
			return path != null && path.running ? path : null;
		}

		public static AnimPath Animate(GameObject go, IEnumerable<Node> path, Action finish = null, PathFlags flags = PathFlags.Default) {
			if (!XDebug.Verify(go != null && path != null))
				return null;
			AnimPath anim = go.GetComponent<AnimPath>();
			if (anim == null)
				anim = go.AddComponent<AnimPath>();
			anim.begin(path.ToList(), finish, flags);
			return anim;
		}

		public static AnimPath Animate(GameObject go, Node node, Action finish = null, PathFlags flags = PathFlags.Default) {
			return Animate(go, new[] { node }, finish, flags);
		}

		public static AnimPath Animate(GameObject go, Vector3 pos, Quaternion rot, float time, Action finish = null, PathFlags flags = PathFlags.Default) {
			return Animate(go, new[] { new Node(pos, rot, time) }, finish, flags);
		}

		public static AnimPath Animate(GameObject go, Vector3 pos, Quaternion rot, Vector3 sca, float time, Action finish = null, PathFlags flags = PathFlags.Default) {
			return Animate(go, new[] { new Node(pos, rot, sca, time) }, finish, flags);
		}

		/// <summary>
		/// Stops the running path where it is. The finish action runs when the path asks for it on
		/// cancel, or when useEvents is set.
		/// </summary>
		public static void Cancel(GameObject go, bool useEvents = false) {
			GetActive(go)?.Cancel(useEvents);
		}

		public void Cancel(bool useEvents) {
			end(useEvents || (flags & PathFlags.CallFinishOnCancel) != 0);
		}

		/// <summary>
		/// Moves the end of the running path to a new place; false when nothing is running.
		/// </summary>
		public static bool AdjustEnd(GameObject go, Vector3 pos, Quaternion rot, Vector3 sca) {
			AnimPath anim = GetActive(go);
			if (anim == null || anim.nodes.Count == 0)
				return false;
			Node last = anim.nodes[anim.nodes.Count - 1];
			last.target = null;
			last.position = pos;
			last.rotation = rot;
			last.scale = sca;
			last.fields |= FieldFlags.Position | FieldFlags.Rotation | FieldFlags.Scale;
			anim.nodes[anim.nodes.Count - 1] = last;
			return true;
		}

		void begin(List<Node> path, Action finish, PathFlags flags) {
			bool append = running && (this.flags & PathFlags.DisallowAppend) == 0 && (flags & PathFlags.DisallowAppend) == 0;
			if (running) {
				Action old = this.finish;
				this.finish = null;
				if ((this.flags & PathFlags.CallFinishOnAppend) != 0)
					old?.Invoke();
				else if (append && old != null && nodes.Count > 0) {
					// the old finish still runs once its own nodes are passed
					Node last = nodes[nodes.Count - 1];
					last.onReached += old;
					nodes[nodes.Count - 1] = last;
				}
			}
			if (append) {
				float offset = nodes.Count > 0 ? nodes[nodes.Count - 1].time : 0f;
				for (int i = 0; i < path.Count; ++i) {
					Node node = path[i];
					node.time += offset;
					nodes.Add(node);
				}
			} else {
				nodes.Clear();
				nodes.AddRange(path);
				elapsed = 0f;
				reached = 0;
			}
			this.finish = finish;
			this.flags = flags;
			running = true;
			enabled = true;
			if (!append) {
				start = capture();
				step(0f);
			}
		}

		Node capture() {
			Node node = new Node();
			bool localPos = (flags & PathFlags.PositionLocal) != 0;
			bool localRot = (flags & PathFlags.RotationLocal) != 0;
			node.position = localPos ? transform.localPosition : transform.position;
			node.rotation = localRot ? transform.localRotation : transform.rotation;
			node.scale = transform.localScale;
			node.color = getColor();
			Material material = getMaterial();
			if (material != null) {
				node.textureOffset = material.mainTextureOffset;
				node.textureScale = material.mainTextureScale;
			}
			return node;
		}

		void Update() {
			if (running)
				step(Time.deltaTime);
		}

		void step(float dt) {
			elapsed += dt;
			float total = nodes.Count > 0 ? nodes[nodes.Count - 1].time : 0f;
			float t = elapsed;
			// Easing bends time over the whole path; a path that holds forever is not eased.
			if (total > 0f && total < 100000f && (flags & PathFlags.EaseInOut) != 0) {
				float u = Mathf.Clamp01(elapsed / total);
				if ((flags & PathFlags.EaseInOut) == PathFlags.EaseInOut)
					u = u * u * (3f - 2f * u);
				else if ((flags & PathFlags.EaseIn) != 0)
					u = u * u;
				else
					u = 1f - (1f - u) * (1f - u);
				t = u * total;
			}

			// Nodes passed since the last step: apply them and run their actions in order.
			while (running && reached < nodes.Count && nodes[reached].time <= t) {
				Node node = nodes[reached];
				++reached;
				apply(resolve(node), node.fields, 1f, resolve(node), resolve(node), resolve(node));
				setStartFrom(node);
				node.onReached?.Invoke();
			}
			if (!running)
				return;
			if (reached >= nodes.Count) {
				end(true);
				return;
			}

			Node next = resolve(nodes[reached]);
			float prevTime = reached > 0 ? nodes[reached - 1].time : 0f;
			float span = next.time - prevTime;
			float f = span > 0f ? Mathf.Clamp01((t - prevTime) / span) : 1f;
			if (next.animationCurve != null)
				f = next.animationCurve.Evaluate(f);
			else if ((next.fields & FieldFlags.Drift) != 0)
				f = f * f * (3f - 2f * f);
			Node before = reached > 1 ? resolve(nodes[reached - 2]) : start;
			Node after = reached + 1 < nodes.Count ? resolve(nodes[reached + 1]) : next;
			apply(next, next.fields, f, start, before, after);
		}

		// The start of the next segment is the node just passed, for the fields it drives.
		void setStartFrom(Node node) {
			node = resolve(node);
			if ((node.fields & FieldFlags.Position) != 0)
				start.position = node.position;
			if ((node.fields & FieldFlags.Rotation) != 0)
				start.rotation = node.rotation;
			if ((node.fields & FieldFlags.Scale) != 0)
				start.scale = node.scale;
			if ((node.fields & FieldFlags.Color) != 0)
				start.color = node.color;
			if ((node.fields & FieldFlags.TextureOffset) != 0)
				start.textureOffset = node.textureOffset;
			if ((node.fields & FieldFlags.TextureScale) != 0)
				start.textureScale = node.textureScale;
		}

		Node resolve(Node node) {
			if (node.target != null) {
				node.position = (flags & PathFlags.PositionLocal) != 0 ? node.target.localPosition : node.target.position;
				node.rotation = (flags & PathFlags.RotationLocal) != 0 ? node.target.localRotation : node.target.rotation;
				node.scale = node.target.localScale;
			}
			return node;
		}

		void apply(Node to, FieldFlags fields, float f, Node from, Node before, Node after) {
			if ((fields & FieldFlags.Position) != 0) {
				Vector3 pos;
				if ((fields & FieldFlags.CubicPos) != 0 && (flags & PathFlags.LerpPos) == 0)
					pos = catmullRom(before.position, from.position, to.position, after.position, f);
				else
					pos = Vector3.Lerp(from.position, to.position, f);
				if ((flags & PathFlags.PositionLocal) != 0)
					transform.localPosition = pos;
				else
					transform.position = pos;
			}
			if ((fields & FieldFlags.Rotation) != 0) {
				Quaternion rot = (flags & PathFlags.LerpRot) != 0
					? Quaternion.Lerp(from.rotation, to.rotation, f)
					: Quaternion.Slerp(from.rotation, to.rotation, f);
				if ((flags & PathFlags.RotationLocal) != 0)
					transform.localRotation = rot;
				else
					transform.rotation = rot;
			}
			if ((fields & FieldFlags.Scale) != 0)
				transform.localScale = Vector3.Lerp(from.scale, to.scale, f);
			if ((fields & FieldFlags.Color) != 0)
				setColor(Color.Lerp(from.color, to.color, f));
			if ((fields & (FieldFlags.TextureOffset | FieldFlags.TextureScale)) != 0) {
				Material material = getMaterial();
				if (material != null) {
					if ((fields & FieldFlags.TextureOffset) != 0)
						material.mainTextureOffset = Vector2.Lerp(from.textureOffset, to.textureOffset, f);
					if ((fields & FieldFlags.TextureScale) != 0)
						material.mainTextureScale = Vector2.Lerp(from.textureScale, to.textureScale, f);
				}
			}
		}

		static Vector3 catmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t) {
			float t2 = t * t;
			float t3 = t2 * t;
			return 0.5f * ((2f * p1) + (p2 - p0) * t + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2 + (3f * p1 - p0 - 3f * p2 + p3) * t3);
		}

		Color getColor() {
			TypogenicText typogenic = GetComponent<TypogenicText>();
			if (typogenic != null)
				return typogenic.ColorTopLeft;
			Graphic graphic = GetComponent<Graphic>();
			if (graphic != null)
				return graphic.color;
			SpriteRenderer sprite = GetComponent<SpriteRenderer>();
			if (sprite != null)
				return sprite.color;
			Material material = getMaterial();
			return material != null ? material.color : Color.white;
		}

		void setColor(Color color) {
			TypogenicText typogenic = GetComponent<TypogenicText>();
			if (typogenic != null) {
				typogenic.SetColor(color);
				return;
			}
			Graphic graphic = GetComponent<Graphic>();
			if (graphic != null) {
				graphic.color = color;
				return;
			}
			SpriteRenderer sprite = GetComponent<SpriteRenderer>();
			if (sprite != null) {
				sprite.color = color;
				return;
			}
			Material material = getMaterial();
			if (material != null)
				material.color = color;
		}

		Material getMaterial() {
			Renderer renderer = GetComponent<Renderer>();
			return renderer != null && renderer.sharedMaterial != null ? renderer.material : null;
		}

		void end(bool callFinish) {
			if (!running)
				return;
			running = false;
			nodes.Clear();
			Action action = finish;
			finish = null;
			if (callFinish)
				action?.Invoke();
		}

		void OnDisable() {
			if (!running)
				return;
			if ((flags & PathFlags.DestroyOnDisable) != 0 || (flags & PathFlags.CallFinishOnDisable) != 0)
				end((flags & PathFlags.CallFinishOnDisable) != 0);
		}

		void OnDestroy() {
			end((flags & PathFlags.CallFinishOnDestroy) != 0);
		}
	}

	public static class AnimPathExtensions {
		// One node as a path
		public static IEnumerable<T> AsEnmerable<T>(this T item) {
			yield return item;
		}
	}
}
