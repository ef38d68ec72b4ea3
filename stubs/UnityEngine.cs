// Plain stand-in for the Unity engine: only the members that src/ calls. No engine runs here,
// so Engine does the engine's part: PlayFrame plays one frame, SendApplicationPause sends the
// pause event.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	public class Object
	{
		internal bool destroyed;

		// As in the engine, a destroyed object counts as missing.
		public static implicit operator bool(Object obj) {
			return !ReferenceEquals(obj, null) && !obj.destroyed;
		}

		// There are no scenes here, so nothing is ever unloaded.
		public static void DontDestroyOnLoad(Object target) {
		}

		public static void Destroy(Object obj) {
			var gameObject = obj as GameObject;
			var behaviours = gameObject != null ? gameObject.components.ToArray() : new[] { (MonoBehaviour)obj };
			obj.destroyed = true;
			foreach(var behaviour in behaviours) {
				behaviour.destroyed = true;
				Engine.behaviours.Remove(behaviour);
				Engine.Call(behaviour, "OnDestroy");
			}
		}
	}

	public class GameObject : Object
	{
		internal readonly List<MonoBehaviour> components = new List<MonoBehaviour>();
		public readonly string name;

		public GameObject(string name) {
			this.name = name;
		}

		public T AddComponent<T>() where T : MonoBehaviour, new() {
			var component = new T();
			components.Add(component);
			Engine.behaviours.Add(component);
			return component;
		}
	}

	public class Coroutine
	{
		internal readonly MonoBehaviour owner;
		internal readonly IEnumerator routine;
		internal bool done;

		internal Coroutine(MonoBehaviour owner, IEnumerator routine) {
			this.owner = owner;
			this.routine = routine;
		}

		// A routine waiting on an unfinished coroutine stays where it is, as in the engine.
		internal void Step() {
			var waitingOn = routine.Current as Coroutine;
			if(waitingOn == null || waitingOn.done) {
				done = !routine.MoveNext();
			}
		}
	}

	public class MonoBehaviour : Object
	{
		public Coroutine StartCoroutine(IEnumerator routine) {
			var coroutine = new Coroutine(this, routine);
			coroutine.done = !routine.MoveNext();
			if(!coroutine.done) {
				Engine.coroutines.Add(coroutine);
			}
			return coroutine;
		}
	}

	public static class Time
	{
		public static float deltaTime { get; internal set; }
	}

	public static class Mathf
	{
		public static float Min(float a, float b) {
			return a < b ? a : b;
		}
	}

	public enum RuntimePlatform
	{
		LinuxPlayer,
		Android,
		IPhonePlayer,
		WebGLPlayer,
		WP8Player
	}

	public static class Application
	{
		public static RuntimePlatform platform { get; }
	}

	/// <summary>
	/// The engine's part: frames and application events for every live behaviour.
	/// </summary>
	public static class Engine
	{
		internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
		internal static readonly List<Coroutine> coroutines = new List<Coroutine>();

		/// <summary>
		/// Calls each live behaviour's Update, then moves each running coroutine one step.
		/// </summary>
		public static void PlayFrame(float deltaTime) {
			Time.deltaTime = deltaTime;
			foreach(var behaviour in behaviours.ToArray()) {
				if(behaviour) {
					Call(behaviour, "Update");
				}
			}
			foreach(var coroutine in coroutines.ToArray()) {
				if(coroutine.owner) {
					coroutine.Step();
				}
				if(coroutine.done || !coroutine.owner) {
					coroutines.Remove(coroutine);
				}
			}
		}

		public static void SendApplicationPause(bool paused) {
			foreach(var behaviour in behaviours.ToArray()) {
				Call(behaviour, "OnApplicationPause", paused);
			}
		}

		// Finds the event method by name on the behaviour's type or a base type, private or not.
		internal static void Call(MonoBehaviour target, string name, params object[] args) {
			var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
			for(var type = target.GetType(); type != typeof(MonoBehaviour); type = type.BaseType) {
				var method = type.GetMethod(name, flags, null, Array.ConvertAll(args, a => a.GetType()), null);
				if(method != null) {
					method.Invoke(target, args);
					return;
				}
			}
		}
	}
}
