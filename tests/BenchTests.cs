using System;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using Xunit;

// The stand-in engine is static, so all scene tests stay in this one class and run in turn.
public class BenchTests {

	/// <summary>
	/// Checks the condition before each frame, so no frame plays if it already holds; after 100000
	/// frames the test fails instead of looping forever.
	/// </summary>
	private static void PlayUntil(BenchController bench, Func<bool> done) {
		for (int frame = 0 ; !done() ; frame++) {
			Assert.True(frame < 100000, "the condition never held");
			Program.PlayFrame(bench);
		}
	}

	/// <summary>
	/// Returns a scene whose test panel is interactable, the state Program.Click needs before
	/// "start" reaches StartBtn.
	/// </summary>
	private static BenchController ToTestPanel() {
		BenchController bench = Program.LoadScene();
		PlayUntil(bench, () => bench.welcomePanelObj.interactable);
		Program.Click(bench, "continue");
		PlayUntil(bench, () => bench.testPanelObj.interactable);
		return bench;
	}

	[Fact]
	public void LaunchFadesInWelcomePanelWithHardwareInfo() {
		BenchController bench = Program.LoadScene();
		// Up to about two seconds after load, the welcome panel must still be fully transparent
		// and closed to clicks.
		PlayUntil(bench, () => Time.timeSinceLevelLoad > 1.95f);
		Assert.Equal(0f, bench.welcomePanelObj.alpha);
		Assert.False(bench.welcomePanelObj.interactable);
		PlayUntil(bench, () => bench.welcomePanelObj.interactable);
		Assert.True(bench.welcomePanelObj.alpha > 0.95f);
		Assert.True(bench.welcomePanelObj.blocksRaycasts);
		Assert.Matches("^CPU: .+", bench.CPUinfoText.text);
		Assert.Matches("^GPU: .+", bench.GPUinfoText.text);
		Assert.Matches(@"^RAM: [1-9]\d*GB$", bench.RAMinfoText.text);
		Assert.Matches("^OS: .+", bench.OSinfoText.text);
	}

	[Fact]
	public void ContinueTurnsToTestPanel() {
		BenchController bench = ToTestPanel();
		Assert.True(bench.welcomePanelObj.alpha < 0.05f);
		Assert.False(bench.welcomePanelObj.interactable);
		Assert.False(bench.welcomePanelObj.blocksRaycasts);
		Assert.Equal(1f, bench.testPanelObj.alpha);
		Assert.True(bench.testPanelObj.blocksRaycasts);
	}

	[Fact]
	public void ExitEndsTheProgram() {
		// Launches the built program itself, so exit is checked through Application.Quit ending
		// the Main loop and the process.
		ProcessStartInfo start = new ProcessStartInfo("dotnet", typeof(Program).Assembly.Location);
		start.RedirectStandardInput = true;
		start.RedirectStandardOutput = true;
		using (Process process = Process.Start(start)) {
			string line;
			// Show prints this line once the welcome panel opens; "exit" sent earlier would be
			// dropped because Click only acts while a panel is interactable, and a null line means
			// the output ended first.
			while ((line = process.StandardOutput.ReadLine()) != "welcomePanelObj: interactable") {
				Assert.NotNull(line);
			}
			process.StandardInput.WriteLine("exit");
			Assert.True(process.WaitForExit(30000));
			Assert.Equal(0, process.ExitCode);
		}
	}

	[Fact]
	public void StartRunsThreePassesThenShowsResultsAndSavesPng() {
		// Deleting the folder first means the PNG read below can only come from this run.
		string screenshots = Path.Combine(Application.dataPath, "..", "Screenshots");
		if (Directory.Exists(screenshots)) {
			Directory.Delete(screenshots, true);
		}
		BenchController bench = ToTestPanel();
		Program.Click(bench, "start");
		Assert.Equal("Stop", bench.btnText.text);
		PlayUntil(bench, () => bench.progressTxt.text == "Last Pass (3/3)");
		Assert.Equal(0.55f, bench.colorBar.localScale.x);
		PlayUntil(bench, () => bench.progressTxt.text == "Idle");
		int total = 0;
		for (int x = 0 ; x < 3 ; x++) {
			Assert.EndsWith(" ms", bench.timeTexts[x].text);
			// Triangles per pass are draw calls times sphereTriangle; for example 2500000
			// triangles must read "2.500M triangles".
			int triangles = int.Parse(bench.drawCallTexts[x].text.Replace(" calls to GPU", "")) * bench.sphereTriangle;
			Assert.True(triangles > 0);
			Assert.Equal((triangles / 1000000.0f).ToString("F3") + "M triangles", bench.polycountTexts[x].text);
			total += triangles;
		}
		Assert.Equal((total / 3.0f / 1000000.0f).ToString("F3") + "M triangles @1920 x 1080", bench._polyText.text);
		string fileName = Path.GetFileName(bench.showCapture.text);
		Assert.Equal("Test Results saved as png image at /Screenshots/" + fileName, bench.showCapture.text);
		byte[] png = File.ReadAllBytes(Path.Combine(screenshots, fileName));
		Assert.Equal(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, png[0..8]);
		Assert.Equal(new byte[] { 0, 0, 3, 32, 0, 0, 0, 135 }, png[16..24]);
		Assert.Equal("Start", bench.btnText.text);
		Assert.True(bench.buttonAvail.interactable);
	}

	[Fact]
	public void StopClearsTheSceneAndNextStartBeginsAtFirstPass() {
		BenchController bench = ToTestPanel();
		Program.Click(bench, "start");
		// The button is held while the scene is cleared between passes.
		PlayUntil(bench, () => bench.progressTxt.text == "Clearing Pass (1/3)");
		Program.Click(bench, "start");
		Assert.Equal("Clearing Pass (1/3)", bench.progressTxt.text);
		// The stop click lands during the second pass once ten spheres are under root, so the test
		// can check they are all removed.
		PlayUntil(bench, () => bench.progressTxt.text == "Second Pass (2/3)" && bench.root.childCount == 10);
		Program.Click(bench, "start");
		Assert.Equal("Stopping", bench.btnText.text);
		PlayUntil(bench, () => bench.progressTxt.text == "Idle");
		Assert.Equal(0, bench.root.childCount);
		Assert.Equal("Start", bench.btnText.text);
		Program.Click(bench, "start");
		Assert.Equal("First Pass (1/3)", bench.progressTxt.text);
		PlayUntil(bench, () => bench.progressTxt.text != "First Pass (1/3)");
		Assert.Equal("Clearing Pass (1/3)", bench.progressTxt.text);
		Assert.NotEqual("00.00", bench.timeTexts[0].text);
	}

	[Fact]
	public void PassEndsOnlyAfterTenSlowerFramesInARow() {
		BenchController bench = ToTestPanel();
		Program.Click(bench, "start");
		// After frame 9 resets the count, frames 10 to 18 give only nine slower frames, so the
		// first pass is still unmeasured; the twentieth frame below is the tenth in a row and ends
		// it.
		for (int frame = 0 ; frame < 19 ; frame++) {
			// The tenth frame runs at 100 fps and resets the count of slower frames.
			Engine.Frame(frame == 9 ? 1f / 100f : 1f / 30f);
		}
		Assert.Equal("00.00", bench.timeTexts[0].text);
		Engine.Frame(1f / 30f);
		Assert.NotEqual("00.00", bench.timeTexts[0].text);
	}

	[Fact]
	public void ProgressBarFillIsClampedToZeroToOne() {
		BenchController bench = Program.LoadScene();
		// Called directly on a fresh scene with no frames played.
		bench.UpdateProgressBar(1.5f, "Over");
		Assert.Equal(1f, bench.colorBar.localScale.x);
		bench.UpdateProgressBar(-0.5f, "Under");
		Assert.Equal(0f, bench.colorBar.localScale.x);
	}
}
