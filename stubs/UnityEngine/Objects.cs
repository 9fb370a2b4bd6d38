// Stand-in for the Unity engine (UnityEngine): game objects, components and behaviours, as far as the
// game's code calls them. StandInHost calls the behaviours' messages and runs their coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine {
	public class Object {
		public string name;
	}

	public class GameObject : Object {
		List<Component> components = new List<Component>();
		bool active = true;
		public int layer;

		public GameObject(string name) {
			this.name = name;
			AddComponent<Transform>();
		}

		public Transform transform {
			get { return (Transform)components[0]; }
		}

		public bool activeSelf {
			get { return active; }
		}

		public void SetActive(bool value) {
			// SetActive only stores the flag in this stub, whereas Unity also calls OnEnable or
			// OnDisable on the object's behaviours.
			active = value;
		}

		public T AddComponent<T>() where T : Component, new() {
			T component = new T();
			component.gameObject = this;
			components.Add(component);
			MonoBehaviour behaviour = component as MonoBehaviour;
			if (behaviour != null) {
				StandInHost.Add(behaviour);
			}
			return component;
		}

		public T GetComponent<T>() where T : Component {
			foreach (Component component in components) {
				if (component is T) {
					return (T)component;
				}
			}
			return null;
		}

		internal List<Component> Components {
			get { return components; }
		}
	}

	public class Component : Object {
		public GameObject gameObject { get; internal set; }

		public Transform transform {
			get { return gameObject.transform; }
		}

		public Renderer renderer {
			get { return gameObject.GetComponent<Renderer>(); }
		}

		/// <summary>Calls the named method on every behaviour of this object that has it.</summary>
		public void SendMessage(string methodName) {
			foreach (Component component in gameObject.Components.ToArray()) {
				if (component is MonoBehaviour) {
					StandInHost.Send((MonoBehaviour)component, methodName);
				}
			}
		}
	}

	public class Transform : Component, IEnumerable {
		Transform parentTransform;
		List<Transform> children = new List<Transform>();
		public Vector3 localPosition;

		public Transform parent {
			get { return parentTransform; }
			set {
				if (parentTransform != null) {
					parentTransform.children.Remove(this);
				}
				parentTransform = value;
				if (value != null) {
					value.children.Add(this);
				}
			}
		}

		public IEnumerator GetEnumerator() {
			return children.GetEnumerator();
		}
	}

	public class Behaviour : Component {
		public bool enabled = true;
	}

	public class MonoBehaviour : Behaviour {
		internal bool started;

		public Coroutine StartCoroutine(IEnumerator routine) {
			Coroutine coroutine = new Coroutine(this, routine);
			StandInHost.Start(coroutine);
			return coroutine;
		}

		public Coroutine StartCoroutine(string methodName) {
			MethodInfo method = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			return StartCoroutine((IEnumerator)method.Invoke(this, null));
		}

		public void StopAllCoroutines() {
			StandInHost.StopAll(this);
		}
	}

	public class Coroutine {
		internal MonoBehaviour owner;
		internal IEnumerator routine;
		internal float wakeTime;
		internal int wakeFrame;
		internal bool stopped;

		internal Coroutine(MonoBehaviour owner, IEnumerator routine) {
			this.owner = owner;
			this.routine = routine;
		}
	}

	public class WaitForSeconds {
		internal float seconds;

		public WaitForSeconds(float seconds) {
			this.seconds = seconds;
		}
	}

	public class Renderer : Component {
		public Material material = new Material();
		public Bounds bounds;
	}

	public class Material {
		public Texture mainTexture;
	}

	public class Texture : Object {
		public FilterMode filterMode;
	}

	public class Texture2D : Texture {
		byte[] pixels;

		/// <summary>
		/// Width and height are ignored here and LoadRawTextureData copies any array, whereas Unity
		/// sizes the texture from them and throws when the data is too short.
		/// </summary>
		public Texture2D(int width, int height) {
		}

		public void LoadRawTextureData(byte[] data) {
			pixels = (byte[])data.Clone();
		}
	}

	public class TextMesh : Component {
		public string text = "";
		public Color color = Color.white;
	}

	public class AudioClip : Object {
	}

	/// <summary>There is no sound device here: a clip played is not heard.</summary>
	public class AudioSource : Behaviour {
		public void PlayOneShot(AudioClip clip) {
		}
	}
}
