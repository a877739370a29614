// Plays the engine's part for BenchController: builds the scene, plays frames under a stand-in
// GPU load, turns typed words into button clicks and prints what the screen shows.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;

public static class Program {

	// Stand-in GPU load: each sphere under root adds this many seconds to a frame of 1/120 s.
	public const float sphereCost = 0.0002f;

	public static BenchController LoadScene() {
		Engine.LoadScene();
		BenchController bench = new GameObject().AddComponent<BenchController>();
		foreach (FieldInfo field in typeof(BenchController).GetFields()) {
			if (field.FieldType == typeof(Text)) {
				field.SetValue(bench, new GameObject().AddComponent<Text>());
			} else if (field.FieldType == typeof(Text[])) {
				field.SetValue(bench, new Text[] { new GameObject().AddComponent<Text>(), new GameObject().AddComponent<Text>(), new GameObject().AddComponent<Text>() });
			} else if (field.FieldType == typeof(CanvasGroup)) {
				field.SetValue(bench, new GameObject().AddComponent<CanvasGroup>());
			} else if (field.FieldType == typeof(Transform)) {
				field.SetValue(bench, new GameObject().transform);
			}
		}
		foreach (CanvasGroup panel in new CanvasGroup[] { bench.welcomePanelObj, bench.testPanelObj }) {
			panel.alpha = 0f;
			panel.interactable = false;
			panel.blocksRaycasts = false;
		}
		bench.polygons = new int[3];
		bench.sphereObj = new GameObject();
		return bench;
	}

	public static float PlayFrame(BenchController bench) {
		float deltaTime = 1f / 120f + bench.root.childCount * sphereCost;
		Engine.Frame(deltaTime);
		return deltaTime;
	}

	// A click acts only where the UI would take it.
	public static void Click(BenchController bench, string button) {
		if (button == "continue" && bench.welcomePanelObj.interactable) {
			bench.Continue();
		} else if (button == "start" && bench.testPanelObj.interactable && bench.buttonAvail.interactable) {
			bench.StartBtn();
		} else if (button == "exit" && (bench.welcomePanelObj.interactable || bench.testPanelObj.interactable)) {
			bench.ExitProgram();
		}
	}

	public static void Main() {
		BenchController bench = LoadScene();
		ConcurrentQueue<string> clicks = new ConcurrentQueue<string>();
		Thread input = new Thread(() => {
			string line;
			while ((line = Console.ReadLine()) != null) {
				clicks.Enqueue(line.Trim());
			}
		});
		input.IsBackground = true;
		input.Start();
		Dictionary<string, string> shown = new Dictionary<string, string>();
		while (!Engine.quit) {
			while (clicks.TryDequeue(out string button)) {
				Click(bench, button);
			}
			float deltaTime = PlayFrame(bench);
			Show(bench, shown);
			Thread.Sleep(TimeSpan.FromSeconds(deltaTime));
		}
	}

	// Prints each label and panel whose text or interactable flag changed since it was last shown.
	private static void Show(BenchController bench, Dictionary<string, string> shown) {
		foreach (FieldInfo field in typeof(BenchController).GetFields()) {
			object value = field.GetValue(bench);
			if (value is Text text) {
				Print(field.Name, text.text, shown);
			} else if (value is Text[] texts) {
				for (int x = 0 ; x < texts.Length ; x++) {
					Print(field.Name + "[" + x + "]", texts[x].text, shown);
				}
			} else if (value is CanvasGroup panel) {
				Print(field.Name, panel.interactable ? "interactable" : "not interactable", shown);
			}
		}
	}

	private static void Print(string name, string value, Dictionary<string, string> shown) {
		shown.TryGetValue(name, out string old);
		if (old != value) {
			shown[name] = value;
			Console.WriteLine(name + ": " + value);
		}
	}
}
