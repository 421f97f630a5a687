// Stand-in for the Unity engine (UnityEngine, UnityEngine.SceneManagement): objects holding their
// components, vectors, time and coroutines, with a frame step (Engine.Frame) that the host's part
// drives. There is no physics and no rendering.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	public class Object
	{
		public string name;

		public static T FindFirstObjectByType<T>() where T : Object => Engine.Live<T>().FirstOrDefault();

		/// <summary>
		/// Passing a component throws an invalid cast in this stub. Unity instead keeps the
		/// component's whole GameObject.
		/// </summary>
		public static void DontDestroyOnLoad(Object target) => ((GameObject)target).kept = true;
	}

	public class GameObject : Object
	{
		internal readonly List<Component> components = new List<Component>();
		internal bool kept;

		/// <summary>
		/// This Transform is not a component, so GetComponent&lt;Transform&gt;() gives null in this
		/// stub. In Unity every GameObject has one.
		/// </summary>
		public Transform transform { get; } = new Transform();

		public GameObject(string name)
		{
			this.name = name;
			Engine.objects.Add(this);
		}

		public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

		public Component AddComponent(Type type)
		{
			var component = (Component)Activator.CreateInstance(type);
			component.gameObject = this;
			component.name = name;
			components.Add(component);
			// Start is never called in this stub. Unity calls it before a behaviour's first
			// Update.
			Engine.Call(component, "Awake");
			Engine.Call(component, "OnEnable");
			return component;
		}

		public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
	}

	public class Component : Object
	{
		public GameObject gameObject;

		public Transform transform => gameObject.transform;
	}

	public class Transform
	{
		public Vector3 position;
		public Quaternion rotation = Quaternion.identity;
		public Vector3 forward = new Vector3(0f, 0f, 1f);
	}

	public class MonoBehaviour : Component
	{
		internal readonly List<Coroutine> coroutines = new List<Coroutine>();

		public Coroutine StartCoroutine(IEnumerator routine)
		{
			var coroutine = new Coroutine(routine);
			coroutines.Add(coroutine);
			coroutine.Step();
			return coroutine;
		}

		public void StopCoroutine(Coroutine routine)
		{
			routine.done = true;
			coroutines.Remove(routine);
		}
	}

	public class Camera : Component
	{
		/// <summary>
		/// Any camera counts in this stub. Unity requires an enabled camera tagged MainCamera.
		/// </summary>
		public static Camera main => FindFirstObjectByType<Camera>();
	}

	public class Rigidbody : Component
	{
		public bool isKinematic;
		public bool useGravity = true;
		public Vector3 linearVelocity;
		public Vector3 angularVelocity;
	}

	public class YieldInstruction { }

	public class WaitForEndOfFrame : YieldInstruction { }

	public class WaitForSeconds : YieldInstruction
	{
		internal readonly float seconds;

		public WaitForSeconds(float seconds) => this.seconds = seconds;
	}

	/// <summary>The stand-in has no time scale, so real time runs with game time.</summary>
	public class WaitForSecondsRealtime : WaitForSeconds
	{
		public WaitForSecondsRealtime(float seconds) : base(seconds) { }
	}

	public sealed class Coroutine : YieldInstruction
	{
		private readonly IEnumerator routine;
		private object waitingFor;
		private float resumeAt;
		private int steppedFrame = -1;
		internal bool done;

		internal Coroutine(IEnumerator routine) => this.routine = routine;

		/// <summary>Runs the routine to its next yield, at most once a frame, once its wait is over.</summary>
		internal void Step()
		{
			if (done || steppedFrame == Engine.frame || Time.time < resumeAt || waitingFor is Coroutine inner && !inner.done) return;
			steppedFrame = Engine.frame;
			if (!routine.MoveNext())
			{
				done = true;
				return;
			}
			waitingFor = routine.Current;
			// WaitForEndOfFrame resumes on the next frame in this stub. Unity resumes it at the
			// end of the current frame.
			resumeAt = waitingFor is WaitForSeconds wait ? Time.time + wait.seconds : 0f;
		}
	}

	public static class Time
	{
		public static float time { get; internal set; }

		public static float deltaTime { get; internal set; }
	}

	/// <summary>The stand-in's frame loop, which the host's part drives.</summary>
	public static class Engine
	{
		internal static readonly List<GameObject> objects = new List<GameObject>();
		internal static int frame;

		/// <summary>One frame of dt seconds: Update on every live behaviour, then its coroutines.</summary>
		public static void Frame(float dt)
		{
			frame++;
			Time.deltaTime = dt;
			Time.time += dt;
			MonoBehaviour[] behaviours = Live<MonoBehaviour>().ToArray();
			foreach (MonoBehaviour behaviour in behaviours) Call(behaviour, "Update");
			foreach (MonoBehaviour behaviour in behaviours)
			{
				foreach (Coroutine coroutine in behaviour.coroutines.ToArray()) coroutine.Step();
				behaviour.coroutines.RemoveAll(c => c.done);
			}
		}

		internal static IEnumerable<T> Live<T>() => objects.ToArray().SelectMany(o => o.components).OfType<T>();

		internal static void Call(object target, string method) =>
			target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(target, null);
	}

	public struct Vector3
	{
		public float x, y, z;

		public Vector3(float x, float y, float z)
		{
			this.x = x;
			this.y = y;
			this.z = z;
		}

		public static Vector3 zero => default;
		public static Vector3 up => new Vector3(0f, 1f, 0f);
		public static Vector3 down => new Vector3(0f, -1f, 0f);

		public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
		public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
		public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

		public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
	}

	public struct Quaternion
	{
		public float x, y, z, w;

		public static Quaternion identity => new Quaternion { w = 1f };
	}

	public static class Mathf
	{
		public static float Abs(float f) => Math.Abs(f);

		public static float MoveTowards(float current, float target, float maxDelta) =>
			Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
	}

	public static class Random
	{
		private static readonly System.Random random = new System.Random();

		public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)random.NextDouble() * (maxInclusive - minInclusive);

		public static Vector3 insideUnitSphere
		{
			get
			{
				Vector3 v;
				do v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
				while (v.x * v.x + v.y * v.y + v.z * v.z > 1f);
				return v;
			}
		}

		public static Quaternion rotation
		{
			get
			{
				Vector3 v = insideUnitSphere;
				float w = Range(-1f, 1f);
				float n = (float)Math.Sqrt(v.x * v.x + v.y * v.y + v.z * v.z + w * w);
				return new Quaternion { x = v.x / n, y = v.y / n, z = v.z / n, w = w / n };
			}
		}
	}
}

namespace UnityEngine.SceneManagement
{
	/// <summary>
	/// LoadScene clears the scene at once and ignores the scene name in this stub. Unity finishes
	/// the load on the next frame.
	/// </summary>
	public static class SceneManager
	{
		/// <summary>A new scene: every object not kept by DontDestroyOnLoad is gone.</summary>
		public static void LoadScene(string sceneName) => Engine.objects.RemoveAll(o => !o.kept);
	}
}
