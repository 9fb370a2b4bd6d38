// Stand-in for the Unity engine: not engine API but this stand-in's own host-side entry, which does
// the engine's part. Load builds a scene (its fields set before Awake), Step runs one frame with a
// given time step (Start, Update, then the coroutines that are due), PressKey presses a key for the
// next frame, Quit sends OnApplicationQuit and then OnDestroy to every behaviour.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine {
	public static class StandInHost {
		internal static float time;
		internal static HashSet<KeyCode> keysDown = new HashSet<KeyCode>();
		static HashSet<KeyCode> keysPressed = new HashSet<KeyCode>();
		static int frame;
		static bool loading;
		static List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
		static List<MonoBehaviour> awaiting = new List<MonoBehaviour>();
		static List<Coroutine> coroutines = new List<Coroutine>();

		public static void Load(Action buildScene) {
			loading = true;
			buildScene();
			loading = false;
			foreach (MonoBehaviour behaviour in awaiting.ToArray()) {
				Send(behaviour, "Awake");
			}
			awaiting.Clear();
		}

		public static void Step(float deltaTime) {
			time += deltaTime;
			frame++;
			keysDown = keysPressed;
			keysPressed = new HashSet<KeyCode>();
			foreach (MonoBehaviour behaviour in behaviours.ToArray()) {
				if (!behaviour.started) {
					behaviour.started = true;
					Send(behaviour, "Start");
				}
			}
			foreach (MonoBehaviour behaviour in behaviours.ToArray()) {
				if (behaviour.enabled && behaviour.gameObject.activeSelf) {
					Send(behaviour, "Update");
				}
			}
			foreach (Coroutine coroutine in coroutines.ToArray()) {
				if (!coroutine.stopped && frame >= coroutine.wakeFrame && time >= coroutine.wakeTime) {
					Resume(coroutine);
				}
			}
			coroutines.RemoveAll(delegate(Coroutine c) { return c.stopped; });
			keysDown.Clear();
		}

		public static void PressKey(KeyCode key) {
			keysPressed.Add(key);
		}

		public static void Quit() {
			foreach (MonoBehaviour behaviour in behaviours.ToArray()) {
				Send(behaviour, "OnApplicationQuit");
			}
			foreach (MonoBehaviour behaviour in behaviours.ToArray()) {
				Send(behaviour, "OnDestroy");
			}
		}

		internal static void Add(MonoBehaviour behaviour) {
			behaviours.Add(behaviour);
			if (loading) {
				awaiting.Add(behaviour);
			}
			else {
				Send(behaviour, "Awake");
			}
		}

		/// <summary>Calls a message on a behaviour, if it has it; an exception is logged, as the engine does.</summary>
		internal static void Send(MonoBehaviour behaviour, string message) {
			MethodInfo method = behaviour.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
			if (method == null) {
				return;
			}
			try {
				method.Invoke(behaviour, null);
			}
			catch (TargetInvocationException e) {
				Debug.LogError(e.InnerException);
			}
		}

		internal static void Start(Coroutine coroutine) {
			coroutines.Add(coroutine);
			Resume(coroutine);
		}

		internal static void StopAll(MonoBehaviour owner) {
			foreach (Coroutine coroutine in coroutines) {
				if (coroutine.owner == owner) {
					coroutine.stopped = true;
				}
			}
		}

		/// <summary>Runs a coroutine to its next yield: null waits a frame, WaitForSeconds its time.</summary>
		static void Resume(Coroutine coroutine) {
			bool more;
			try {
				more = coroutine.routine.MoveNext();
			}
			catch (Exception e) {
				Debug.LogError(e);
				more = false;
			}
			if (!more) {
				coroutine.stopped = true;
				return;
			}
			WaitForSeconds wait = coroutine.routine.Current as WaitForSeconds;
			coroutine.wakeFrame = frame + 1;
			coroutine.wakeTime = wait != null ? time + wait.seconds : time;
		}
	}
}
