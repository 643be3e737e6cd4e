/*
 * Stand-in for the Unity engine (UnityEngine, UnityEngine.Audio, UnityEngine.UI): not the engine,
 * only the members that src/ and the game's stand-in call, so the plug-in runs outside the game.
 * Objects have Unity's null check, scenes load by name, and the host steps the frame loop with
 * Engine.Step and feeds the keyboard with Input.SetKey. Engine and Input.SetKey are not Unity's.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
	/// <summary>The base of all engine objects: a destroyed object equals null.</summary>
	public class Object
	{
		internal bool destroyed;

		public string name { get; set; }

		public static bool operator ==(Object a, Object b)
		{
			bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
			return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
		}

		public static bool operator !=(Object a, Object b) => !(a == b);
		public override bool Equals(object other) => other is Object o && this == o;
		public override int GetHashCode() => base.GetHashCode();

		public static void Destroy(Object obj)
		{
			if (obj is GameObject go)
			{
				GameObject.all.Remove(go);
				go.components.ForEach(c => c.destroyed = true);
			}
			obj.destroyed = true;
		}

		public static void DontDestroyOnLoad(Object target)
		{
			(target as GameObject ?? ((Component)target).gameObject).scene = SceneManager.DontDestroyScene;
		}

		public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
		{
			return GameObject.all.ToArray().SelectMany(go => go.components.OfType<T>()).Where(c => c != null).ToArray();
		}

		public static T FindAnyObjectByType<T>() where T : Object
		{
			return FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();
		}
	}

	public enum FindObjectsSortMode { None }

	/// <summary>An object in a scene that holds components.</summary>
	public sealed class GameObject : Object
	{
		internal static readonly List<GameObject> all = new List<GameObject>();
		internal readonly List<Component> components = new List<Component>();

		public Scene scene { get; internal set; }
		public bool activeSelf { get; private set; } = true;

		public GameObject(string name)
		{
			this.name = name;
			scene = SceneManager.GetActiveScene();
			all.Add(this);
		}

		/// <summary>Adds the component; a MonoBehaviour's Awake runs at once.</summary>
		public T AddComponent<T>() where T : Component, new()
		{
			var component = new T { gameObject = this, name = name };
			components.Add(component);
			(component as MonoBehaviour)?.Send("Awake");
			return component;
		}

		public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();

		public void SetActive(bool value) => activeSelf = value;
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }

		public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
	}

	public class Behaviour : Component
	{
		public bool enabled { get; set; } = true;
	}

	/// <summary>A script: the frame loop sends it Start, Update and LateUpdate and steps its coroutines.</summary>
	public class MonoBehaviour : Behaviour
	{
		internal bool started;
		private readonly List<IEnumerator> _coroutines = new List<IEnumerator>();

		/// <summary>Runs the coroutine up to its first yield, then once a frame.</summary>
		public Coroutine StartCoroutine(IEnumerator routine)
		{
			if (routine.MoveNext())
			{
				_coroutines.Add(routine);
			}
			return new Coroutine();
		}

		public void StopAllCoroutines() => _coroutines.Clear();

		internal void StepCoroutines()
		{
			foreach (var routine in _coroutines.ToArray())
			{
				if (this != null && _coroutines.Contains(routine) && !routine.MoveNext())
				{
					_coroutines.Remove(routine);
				}
			}
		}

		/// <summary>Calls a message method such as Awake or Update, public or not, as Unity does.</summary>
		internal void Send(string message)
		{
			GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)
				?.Invoke(this, null);
		}
	}

	public sealed class Coroutine { }

	/// <summary>Not Unity's: the host's frame loop.</summary>
	public static class Engine
	{
		/// <summary>One frame of the given length: Start, Update, LateUpdate, then the coroutines.</summary>
		public static void Step(float seconds)
		{
			Time.frameCount++;
			Time.time += seconds;
			Time.deltaTime = Time.unscaledDeltaTime = seconds;
			foreach (var b in Behaviours().Where(b => !b.started))
			{
				b.started = true;
				b.Send("Start");
			}
			foreach (var b in Behaviours()) b.Send("Update");
			foreach (var b in Behaviours()) b.Send("LateUpdate");
			foreach (var b in Behaviours()) b.StepCoroutines();
		}

		private static MonoBehaviour[] Behaviours() => Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None);
	}

	public static class Time
	{
		public static int frameCount { get; internal set; }
		public static float time { get; internal set; }
		public static float deltaTime { get; internal set; }
		public static float unscaledDeltaTime { get; internal set; }
	}

	public enum KeyCode
	{
		None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
		A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
		Mouse0 = 323,
	}

	/// <summary>The keyboard, fed by the host: a key set down counts as pressed in the next frame.</summary>
	public static class Input
	{
		private static readonly Dictionary<KeyCode, int> DownFrom = new Dictionary<KeyCode, int>();

		/// <summary>Not Unity's: the host sets a key down or up before the next frame.</summary>
		public static void SetKey(KeyCode key, bool down)
		{
			if (!down)
			{
				DownFrom.Remove(key);
			}
			else if (!DownFrom.ContainsKey(key))
			{
				DownFrom[key] = Time.frameCount + 1;
			}
		}

		public static bool anyKeyDown => DownFrom.Values.Contains(Time.frameCount);
		public static bool GetKey(KeyCode key) => DownFrom.ContainsKey(key);
		public static bool GetKeyDown(KeyCode key) => DownFrom.TryGetValue(key, out int frame) && frame == Time.frameCount;
	}

	public static class Mathf
	{
		public static float Clamp01(float value) => Math.Max(0f, Math.Min(1f, value));

		public static float MoveTowards(float current, float target, float maxDelta)
		{
			return Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
		}
	}

	public class AudioSource : Behaviour
	{
		public float volume { get; set; } = 1f;
		public bool isPlaying { get; private set; }

		public void Play() => isPlaying = true;
	}
}

namespace UnityEngine.SceneManagement
{
	public struct Scene
	{
		internal int handle;

		public string name { get; internal set; }

		public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
		public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
		public override bool Equals(object other) => other is Scene s && s == this;
		public override int GetHashCode() => handle;
	}

	/// <summary>One scene at a time: loading a scene destroys the objects of the active one.</summary>
	public static class SceneManager
	{
		private static int _handles = 1;
		private static Scene _active = new Scene { handle = 1, name = "Init" };
		internal static readonly Scene DontDestroyScene = new Scene { handle = -1, name = "DontDestroyOnLoad" };

		public static event Action<Scene, Scene> activeSceneChanged;

		public static Scene GetActiveScene() => _active;

		public static void LoadScene(string sceneName)
		{
			foreach (var go in GameObject.all.Where(go => go.scene == _active).ToArray())
			{
				Object.Destroy(go);
			}
			Scene previous = _active;
			_active = new Scene { handle = ++_handles, name = sceneName };
			activeSceneChanged?.Invoke(previous, _active);
		}
	}
}

namespace UnityEngine.Audio
{
	public class AudioMixerSnapshot : Object
	{
		/// <summary>Not Unity's: the snapshot that the last transition went to.</summary>
		public static AudioMixerSnapshot Active { get; private set; }

		public void TransitionTo(float timeToReach) => Active = this;
	}
}

namespace UnityEngine.UI
{
	public class Image : MonoBehaviour
	{
		public float fillAmount { get; set; } = 1f;
	}

	public class Text : MonoBehaviour
	{
		public string text { get; set; } = "";
	}
}
