/*
 * Runs a GPU stress benchmark. While started, Update measures frame rate each frame and, about
 * every 0.05 s while fps is at least 60, spawns another sphere under root, recording the triangle
 * total for the current pass in polygons. Once ten frames in a row fall below 60 fps, the pass
 * ends: its time, triangle and call texts are copied into the row for testPhase, and Restart
 * clears the scene for the next pass. After the third pass, CleanUp and CleanUpForTestResult clear
 * the scene, average the three triangle totals and have Capture save a PNG of the results area.
 * The shared isBusy flag keeps the button disabled until that file is written. StartBtn toggles
 * between starting a run and stopping it, and CleanUpForStop resets the run to the first pass.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.IO;

public class BenchController : MonoBehaviour {

	public GameObject sphereObj;
	public Text fpsText;
	public Text avgFpsText;
	public Text timeText;
	public Text polycountText;
	public Text drawCallText;
	private float fps = 0.0f;
	private float avgFps = 0.0f;
	/// <summary>
	/// Starts at 1 so that on the first frame the running mean becomes exactly that frame's fps.
	/// </summary>
	private int avgCounter = 1;
	private float updateCounter = 0.0f;
	public int spawnedSphere = 0;
	private float timer = 0.0f;
	private bool stop = false;
	private int stopCounter = 0;
	private bool started = false;
	public Transform colorBar;
	public Text progressTxt;
	public Text[] timeTexts;
	public Text[] polycountTexts;
	public Text[] drawCallTexts;
	private int testPhase = 0;
	public CanvasGroup welcomePanelObj;
	public CanvasGroup testPanelObj;
	public Text btnText;
	/// <summary>
	/// Triangles per spawned sphere, used to turn the sphere count into triangle totals.
	/// </summary>
	public int sphereTriangle = 19800;
	public Transform root;
	public CanvasGroup buttonAvail;
	public Text _polyText;
	/// <summary>
	/// Needs at least three entries; index testPhase holds the latest triangle total reached in
	/// that pass.
	/// </summary>
	public int[] polygons;
	public Text CPUinfoText;
	public Text GPUinfoText;
	public Text RAMinfoText;
	public Text OSinfoText;
	/// <summary>
	/// Set by CleanUpForTestResult and Capture, and cleared only at the end of Capture; CleanUp and
	/// CleanUpForTestResult poll it.
	/// </summary>
	private bool isBusy;
	public Text showCapture;

	private void Start () {
		ShowHardwareInfo();
	}

	private void Awake () {
		StartCoroutine("WelcomePanel");
	}
	
	public IEnumerator WelcomePanel () {
		yield return new WaitForSeconds(2);
		for (float i = 0 ; i < 1 ; i+=Time.deltaTime) {
			welcomePanelObj.alpha = i;
			yield return 0;
		}
		welcomePanelObj.interactable = true;
		welcomePanelObj.blocksRaycasts = true;
	}

	public void ExitProgram() {
		Application.Quit();
	}

	public void Continue() {
		StartCoroutine("ToTestPanel");
	}

	public IEnumerator ToTestPanel () {
		welcomePanelObj.interactable = false;
		welcomePanelObj.blocksRaycasts = false;
		yield return new WaitForSeconds(0.5f);
		for (float i = 1 ; i > 0 ; i-=Time.deltaTime) {
			welcomePanelObj.alpha = i;
			yield return 0;
		}
		yield return new WaitForSeconds(0.5f);
		for (float i = 0 ; i < 1 ; i+=Time.deltaTime) {
			testPanelObj.alpha = i;
			yield return 0;
		}
		// The fade loop stops just below 1, so full opacity is set here.
		testPanelObj.alpha = 1;
		testPanelObj.interactable = true;
		testPanelObj.blocksRaycasts = true;
	}

	private void Update () {
		if (started)
		{
			if (!stop)
			{
				// Instantaneous fps from the last frame's duration; for example, a 0.02 s frame
				// gives 50.
				fps = 1.0f / Time.deltaTime;
				updateCounter += Time.deltaTime;
				// Incremental mean avg += (x - avg) / n; for frames at 50 and 70 fps, avg becomes
				// 50, then 50 + (70 - 50) / 2 = 60.
				avgFps += (fps - avgFps) / avgCounter;
				// The labels refresh about once per second; the ms value is only the current
				// frame's time, not an average.
				if (updateCounter > 1.0f) {
					fpsText.text = fps.ToString("F2");
					avgFpsText.text = avgFps.ToString("F2");
					timeText.text = (Time.deltaTime * 1000.0f).ToString("F2") + " ms";
					updateCounter = 0.0f;
				}
				avgCounter ++ ;
				timer += Time.deltaTime;
				// Sphere spawns are limited to about 20 per second, and one happens only if the
				// current frame is at 60 fps or faster.
				if (timer > 0.05f) {
					timer = 0.0f;
					if (fps >= 60.0f) {
						GameObject obj = Instantiate(sphereObj, Vector3.zero, Quaternion.identity);
						obj.transform.SetParent(root);
						spawnedSphere ++;
						drawCallText.text = spawnedSphere.ToString() + " calls to GPU";
						// For example, 50 spheres × 19800 triangles = 990000, shown as "0.990M
						// triangles".
						polycountText.text = (sphereTriangle * spawnedSphere / 1000000.0f).ToString("F3") + "M triangles";
						polygons[testPhase] = sphereTriangle * spawnedSphere;
					}
				}
			}
			// A pass ends only after more than nine consecutive slow frames; any frame at 60 fps
			// or faster resets the count.
			if (fps < 60.0f) {
				stopCounter ++ ;
				if (stopCounter > 9) {
					stop = true;
					started = false;
					timeTexts[testPhase].text = timeText.text;
					polycountTexts[testPhase].text = polycountText.text;
					drawCallTexts[testPhase].text = drawCallText.text;
					testPhase ++ ;
					// After passes 1 and 2 the next pass is prepared; after pass 3 the final
					// results are collected.
					if (testPhase != 3) {
						StartCoroutine("Restart");
					} else if (testPhase == 3) {
						// CleanUp and CleanUpForTestResult run at the same time and both destroy
						// children of root and toggle buttonAvail; CleanUp enables it only once
						// the results are collected.
						StartCoroutine("CleanUp");
						UpdateProgressBar(0.7f, "All Passes Complete");
						StartCoroutine("CleanUpForTestResult");
					}
				}
			} else if (fps >= 60.0f) {
				stopCounter = 0;
			}
		}
	}

	/// <summary>
	/// Resets every result row and the per-run counters; the two fps labels are reset once per row
	/// inside the loop.
	/// </summary>
	private void ClearStats () {
		for (int x = 0 ; x < timeTexts.Length ; x++) {
			timeTexts[x].text = "00.00";
			polycountTexts[x].text = "0";
			drawCallTexts[x].text = "0";
			fpsText.text = "00.00";
			avgFpsText.text = "00.00";
		}
		fps = 0.0f;
		avgFps = 0.0f;
		avgCounter = 1;
		updateCounter = 0.0f;
		spawnedSphere = 0;
		timer = 0.0f;
		stop = false;
		stopCounter = 0;
	}

	/// <summary>
	/// A second press while running clears started at once, so Update stops spawning before the
	/// scene is cleared.
	/// </summary>
	public void StartBtn() {
		if (!started) {
			started = true;
			UpdateProgressBar(0.05f, "First Pass (1/3)");
			ShowStopBtn();
			ClearStats();
		} else if (started) {
			started = false;
			UpdateProgressBar(0.0f, "Stopping");
			ShowStoppingBtn();
			StartCoroutine("CleanUpForStop");
		}
	}

	private void ShowStopBtn() {
		btnText.text = "Stop";
	}

	private void ShowStoppingBtn() {
		btnText.text = "Stopping";
	}

	private void ShowStartBtn() {
		btnText.text = "Start";
	}

	public IEnumerator Restart () {
		// The button stays disabled until the next pass begins, so the run cannot be stopped
		// mid-clear.
		buttonAvail.interactable = false;
		spawnedSphere = 0;
		timer = 0.0f;
		stopCounter = 0;
		yield return new WaitForSeconds(1);
		if (testPhase == 1) {
			UpdateProgressBar(0.15f, "Clearing Pass (1/3)");
		}
		if (testPhase == 2) {
			UpdateProgressBar(0.45f, "Clearing Pass (2/3)");
		}
		// Destroy takes effect at the end of the frame, so the yield is needed; without it
		// GetChild(0) keeps returning the same child and the loop never ends.
		while (root.childCount != 0) {
			Destroy(root.GetChild(0).gameObject);
			yield return 0;
		}
		yield return new WaitForSeconds(1);
		if (testPhase == 1) {
			UpdateProgressBar(0.2f, "Preparing Next Pass (1/3)");
		}
		if (testPhase == 2) {
			UpdateProgressBar(0.5f, "Preparing Next Pass (2/3)");
		}
		// Frees assets that nothing references once the spheres are gone.
		Resources.UnloadUnusedAssets();
		yield return new WaitForSeconds(1);
		// The next pass starts only after the scene is cleared; the slow-frame count starts again,
		// but the other per-pass counters carry over because ClearStats is not called here.
		stop = false;
		started = true;
		buttonAvail.interactable = true;
		if (testPhase == 1) {
			UpdateProgressBar(0.25f, "Second Pass (2/3)");
		}
		if (testPhase == 2) {
			UpdateProgressBar(0.55f, "Last Pass (3/3)");
		}
	}

	public IEnumerator CleanUp () {
		buttonAvail.interactable = false;
		spawnedSphere = 0;
		timer = 0.0f;
		yield return new WaitForSeconds(1);
		while (root.childCount != 0) {
			Destroy(root.GetChild(0).gameObject);
			yield return 0;
		}
		yield return new WaitForSeconds(1);
		Resources.UnloadUnusedAssets();
		yield return new WaitForSeconds(1);
		// Waits for the result capture so the button is not enabled before the PNG is written.
		while (isBusy) {
			yield return 0;
		}
		buttonAvail.interactable = true;
	}

	public IEnumerator CleanUpForStop () {
		buttonAvail.interactable = false;
		UpdateProgressBar(0.0f, "Stopping");
		spawnedSphere = 0;
		timer = 0.0f;
		// Resets the pass index so that the next Start begins at the first pass.
		testPhase = 0;
		yield return new WaitForSeconds(1);
		while (root.childCount != 0) {
			Destroy(root.GetChild(0).gameObject);
			yield return 0;
		}
		yield return new WaitForSeconds(1);
		Resources.UnloadUnusedAssets();
		yield return new WaitForSeconds(1);
		UpdateProgressBar(0.0f, "Idle");
		ShowStartBtn();
		buttonAvail.interactable = true;
	}

	public IEnumerator CleanUpForTestResult () {
		buttonAvail.interactable = false;
		isBusy = true;
		yield return new WaitForSeconds(1);
		UpdateProgressBar(0.8f, "Collecting Results");
		spawnedSphere = 0;
		timer = 0.0f;
		testPhase = 0;
		yield return new WaitForSeconds(1);
		while (root.childCount != 0) {
			Destroy(root.GetChild(0).gameObject);
			yield return 0;
		}
		yield return new WaitForSeconds(1);
		Resources.UnloadUnusedAssets();
		yield return new WaitForSeconds(1);
		// Mean of the three pass totals; for example, 990000, 1188000 and 1386000 give "1.188M
		// triangles".
		_polyText.text = ((polygons[0] + polygons[1] + polygons[2]) / 3.0f / 1000000.0f).ToString("F3") + "M triangles @" + Screen.width.ToString() + " x " + Screen.height.ToString();
		// One frame passes so the new result text is rendered before the screen is read.
		yield return 0;
		CaptureScreen();
		UpdateProgressBar(0.9f, "Extracting Results");
		// Wait for Capture to finish writing the file before the button is enabled again; isBusy
		// stays set from the start of this coroutine until then.
		while (isBusy) {
			yield return 0;
		}
		UpdateProgressBar(0.0f, "Idle");
		ShowStartBtn();
		buttonAvail.interactable = true;
	}

	private void CaptureScreen() {
		StartCoroutine("Capture");
	}

	public IEnumerator Capture () {
		isBusy = true;
		// ReadPixels must run after rendering has finished, so Capture waits for the end of the
		// frame.
		yield return new WaitForEndOfFrame();
		Texture2D tex = new Texture2D(800, 135, TextureFormat.RGB24, false);
		// An 800×135 region centred on the screen; 67 is half of 135 rounded down.
		tex.ReadPixels(new Rect(Screen.width/2 - 400, Screen.height/2 - 67, 800, 135), 0, 0);
		tex.Apply();
		byte[] bytes = ImageConversion.EncodeToPNG(tex);
		Destroy(tex);
		// Year, month and day without zero padding, followed by tenths of a second since the level
		// loaded.
		string fileName = System.DateTime.Now.Year.ToString() + System.DateTime.Now.Month.ToString() + System.DateTime.Now.Day.ToString() + "_" + (Time.timeSinceLevelLoad * 10f).ToString("F0");
		// The file goes in a Screenshots folder next to the data folder, created if missing.
		Directory.CreateDirectory(Application.dataPath + "/../Screenshots/");
		File.WriteAllBytes(Application.dataPath + "/../Screenshots/" + fileName + ".png", bytes);
		showCapture.text = "Test Results saved as png image at /Screenshots/" + fileName + ".png";
		isBusy = false;
	}

	private void ShowHardwareInfo() {
		CPUinfoText.text = "CPU: " + SystemInfo.processorType;
		GPUinfoText.text = "GPU: " + SystemInfo.graphicsDeviceName;
		// systemMemorySize is in megabytes; for example, 16384 / 1000 is shown as "16GB".
		RAMinfoText.text = "RAM: " + (SystemInfo.systemMemorySize / 1000.0f).ToString("F0") + "GB";
		OSinfoText.text = "OS: " + SystemInfo.operatingSystem;
	}

	public void UpdateProgressBar(float percent, string text) {
		Vector3 newScale = Vector3.one;
		// percent is a fraction, so 0.7 stretches the bar to 70% of its width; values outside 0 to
		// 1 are clamped.
		newScale.x = Mathf.Clamp01(percent);
		colorBar.localScale = newScale;
		progressTxt.text = text;
    }
}
