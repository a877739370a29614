// Stand-in for the Unity engine: only the members that src/BenchController.cs calls, plus the
// frame loop (Engine) that an engine runs around its scripts. There is no renderer: the screen
// holds no drawn pixels, so a capture is a blank image of the right size.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using StbImageWriteSharp;

namespace UnityEngine {

	public struct Vector3 {
		public float x, y, z;
		public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
		public static Vector3 zero => new Vector3(0, 0, 0);
		public static Vector3 one => new Vector3(1, 1, 1);
	}

	public struct Quaternion {
		public static Quaternion identity => new Quaternion();
	}

	public struct Rect {
		public float x, y, width, height;
		public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
	}

	public static class Mathf {
		public static float Clamp01(float value) {
			return Math.Clamp(value, 0f, 1f);
		}
	}

	public class Object {
		public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation) {
			return new GameObject();
		}

		// Destroyed objects leave the scene at the end of the current frame.
		public static void Destroy(Object obj) {
			if (obj is GameObject gameObject) {
				Engine.destroyed.Add(gameObject);
			}
		}
	}

	public class GameObject : Object {
		public Transform transform;

		public GameObject() {
			transform = new Transform();
			transform.gameObject = this;
		}

		public T AddComponent<T>() where T : Component, new() {
			T component = new T();
			component.gameObject = this;
			if (component is MonoBehaviour behaviour) {
				Engine.behaviours.Add(behaviour);
			}
			return component;
		}
	}

	public class Component : Object {
		public GameObject gameObject;
		public Transform transform => gameObject.transform;
	}

	public class Transform : Component {
		public Vector3 localScale = Vector3.one;
		private Transform parent;
		private List<Transform> children = new List<Transform>();

		public int childCount => children.Count;

		public Transform GetChild(int index) {
			return children[index];
		}

		public void SetParent(Transform newParent) {
			parent?.children.Remove(this);
			parent = newParent;
			newParent?.children.Add(this);
		}
	}

	public class CanvasGroup : Component {
		public float alpha = 1f;
		public bool interactable = true;
		public bool blocksRaycasts = true;
	}

	public class WaitForSeconds {
		public float seconds;
		public WaitForSeconds(float seconds) { this.seconds = seconds; }
	}

	public class WaitForEndOfFrame {
	}

	public class MonoBehaviour : Component {
		internal bool started;

		// Runs the named method at once up to its first yield; Engine.Frame resumes it.
		public void StartCoroutine(string methodName) {
			Engine.Resume(new Engine.Routine { body = (IEnumerator)Engine.Call(this, methodName) });
		}
	}

	public static class Time {
		public static float deltaTime { get; internal set; }
		public static float timeSinceLevelLoad { get; internal set; }
	}

	public static class Application {
		public static string dataPath => Path.Combine(AppContext.BaseDirectory, AppDomain.CurrentDomain.FriendlyName + "_Data");

		public static void Quit() {
			Engine.quit = true;
		}
	}

	public static class Resources {
		// The stand-in holds no assets to unload.
		public static void UnloadUnusedAssets() {
		}
	}

	public static class Screen {
		public static int width => 1920;
		public static int height => 1080;
	}

	public static class SystemInfo {
		public static string processorType {
			get {
				string[] lines = File.Exists("/proc/cpuinfo") ? File.ReadAllLines("/proc/cpuinfo") : new string[0];
				foreach (string line in lines) {
					if (line.StartsWith("model name")) {
						return line.Substring(line.IndexOf(':') + 1).Trim();
					}
				}
				return RuntimeInformation.ProcessArchitecture.ToString();
			}
		}
		public static string graphicsDeviceName => "Unity engine stand-in (no GPU)";
		public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
		public static string operatingSystem => RuntimeInformation.OSDescription;
	}

	public enum TextureFormat { RGB24 }

	public class Texture2D : Object {
		public int width, height;
		public byte[] pixels;

		public Texture2D(int width, int height, TextureFormat format, bool mipChain) {
			this.width = width;
			this.height = height;
			pixels = new byte[width * height * 3];
		}

		// The screen holds no drawn pixels, so the read leaves the texture blank.
		public void ReadPixels(Rect source, int destX, int destY) {
		}

		public void Apply() {
		}
	}

	public static class ImageConversion {
		public static byte[] EncodeToPNG(Texture2D tex) {
			MemoryStream stream = new MemoryStream();
			new ImageWriter().WritePng(tex.pixels, tex.width, tex.height, ColorComponents.RedGreenBlue, stream);
			return stream.ToArray();
		}
	}

	// The frame loop an engine runs around its scripts.
	public static class Engine {
		internal class Routine {
			public IEnumerator body;
			public int frame;
			public float until;
			public bool endOfFrame;
		}

		internal static List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
		internal static List<GameObject> destroyed = new List<GameObject>();
		private static List<Routine> routines = new List<Routine>();
		private static int frameCount;
		public static bool quit;

		// Starts a new scene: the old behaviours and coroutines are dropped and the clock restarts.
		public static void LoadScene() {
			behaviours.Clear();
			destroyed.Clear();
			routines.Clear();
			Time.timeSinceLevelLoad = 0f;
			quit = false;
		}

		public static void Frame(float deltaTime) {
			frameCount++;
			Time.deltaTime = deltaTime;
			Time.timeSinceLevelLoad += deltaTime;
			foreach (MonoBehaviour behaviour in behaviours.ToArray()) {
				if (!behaviour.started) {
					behaviour.started = true;
					Call(behaviour, "Awake");
					Call(behaviour, "Start");
				}
			}
			foreach (MonoBehaviour behaviour in behaviours.ToArray()) {
				Call(behaviour, "Update");
			}
			foreach (Routine routine in routines.ToArray()) {
				if (!routine.endOfFrame && routine.frame < frameCount && Time.timeSinceLevelLoad >= routine.until) {
					Resume(routine);
				}
			}
			foreach (GameObject gameObject in destroyed) {
				gameObject.transform.SetParent(null);
			}
			destroyed.Clear();
			foreach (Routine routine in routines.ToArray()) {
				if (routine.endOfFrame) {
					Resume(routine);
				}
			}
		}

		// Runs a coroutine up to its next yield and notes when it is due again.
		internal static void Resume(Routine routine) {
			routines.Remove(routine);
			if (!routine.body.MoveNext()) {
				return;
			}
			object wait = routine.body.Current;
			routine.frame = frameCount;
			routine.endOfFrame = wait is WaitForEndOfFrame;
			routine.until = wait is WaitForSeconds seconds ? Time.timeSinceLevelLoad + seconds.seconds : 0f;
			routines.Add(routine);
		}

		// Runs the named method of a behaviour, public or private, where it has one.
		internal static object Call(MonoBehaviour behaviour, string methodName) {
			return behaviour.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(behaviour, null);
		}
	}
}

namespace UnityEngine.UI {

	public class Text : Component {
		public string text;
	}
}
