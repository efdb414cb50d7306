/*
 * Drives a shown MainForm through real engine runs, using the Ui helpers to read private fields by
 * name and to pump events while it waits. Clips come from ffmpeg sine sources, so their lengths
 * are known in advance, and ffprobe measures what the form writes out. Each conversion starts with
 * a click on step3, and a test waits until the form's proc field goes back to null. After that it
 * checks the bar, the figures, the outputs list and the files.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace FreeVoiceConvert.Tests {
public class EngineTests {
  /// <summary>
  /// ffprobe prints the bare container duration in seconds. It is parsed with the invariant culture
  /// so the decimal point reads the same under any locale.
  /// </summary>
  static double Duration(string path) =>
    double.Parse(Ui.Run("ffprobe", "-v error -show_entries format=duration -of csv=p=0 \"" + path + "\""), CultureInfo.InvariantCulture);

  static bool Idle(MainForm f) => f.Get<object>("proc") == null;

  [Fact]
  public void FirstStartInstallsTheEngine() {
    string venv = Path.Combine(Ui.Home, "venv");
    // With no venv under the shared home, Shown has to wait through the "installing" state before
    // the window reports "ready".
    if (Directory.Exists(venv)) Directory.Delete(venv, true);
    using (var f = Ui.Shown()) {
      Assert.Equal("ready", f.Get<Label>("lblMsg").Text);
      Assert.True(File.Exists(Path.Combine(venv, "Scripts", "python.exe")));
    }
  }

  [Fact]
  public void AVoiceProfileIsSavedAndListed() {
    using (var f = Ui.Shown()) {
      f.Profile("narrator");
      Assert.Contains("narrator", f.Get<ComboBox>("cmbProfile").Items.Cast<Profile>().Select(p => p.name));
    }
  }

  [Fact]
  public void ConvertExportsEachClipAndTheStitchedOne() {
    using (var f = Ui.Shown()) {
      f.Profile("speaker");
      string a = Ui.Clip("a.flac", "sine=f=300:d=3"), b = Ui.Clip("b.ogg", "sine=f=500:d=4");
      f.Get<ListBox>("lstClips").Items.AddRange(new object[] { a, b });
      f.Get<RadioButton>("rBoth").Checked = true;
      f.ClickStep("step3");
      Assert.True(Ui.Until(() => Idle(f)));
      // The bar counts in tenths of a percent, so 1000 means the whole run is done.
      Assert.Equal(1000, f.Get<ProgressBar>("bar").Value);
      // The 3 s and 4 s clips add up to 0:07. The figure may change after the form goes idle, so
      // the test allows 2 more seconds.
      Assert.True(Ui.Until(() => f.Get<Control>("hDone").AccessibleName == "CONVERTED 0:07 / 0:07", 2));
      string stitched = Path.ChangeExtension(a, ".stitched.wav");
      // Outputs list each clip's .converted.wav in list order, then the stitched file, which is
      // named after the first clip.
      Assert.Equal(new[] { Path.ChangeExtension(a, ".converted.wav"), Path.ChangeExtension(b, ".converted.wav"), stitched },
                   f.Get<List<string>>("outputs"));
      Assert.True(f.Get<List<string>>("outputs").All(File.Exists));
      // Precision 1 compares the durations rounded to one decimal place.
      Assert.Equal(Duration(a) + Duration(b), Duration(stitched), 1);
    }
  }

  [Fact]
  public void StopEndsTheEngineAndResumeUsesTheClipsDoneBefore() {
    using (var f = Ui.Shown()) {
      f.Profile("resumer");
      // The second clip is 1200 s long, so the engine is still busy when step3 is clicked again.
      string a = Ui.Clip("short.flac", "sine=f=300:d=2"), b = Ui.Clip("long.flac", "sine=f=400:d=1200");
      f.Get<ListBox>("lstClips").Items.AddRange(new object[] { a, b });
      f.ClickStep("step3");
      // Past 2.5 s done, the 2 s clip has finished and the long one is under way.
      Assert.True(Ui.Until(() => f.Get<double>("doneS") > 2.5));
      // A click on step3 while the engine runs stops it.
      f.ClickStep("step3");
      Assert.True(Ui.Until(() => Idle(f)));
      Assert.Equal("③  RESUME", f.Get<Label>("step3").Text);
      // pgrep prints nothing once no process has the long clip's path on its command line.
      Assert.True(Ui.Until(() => Ui.Run("pgrep", "-f " + b) == "", 5));

      f.ClickStep("step3");
      Assert.True(Ui.Until(() => Idle(f), 120));
      Assert.NotEmpty(f.Get<List<string>>("outputs"));
      // A startedS of at least 2 means the finished 2 s clip counted as done when the run resumed.
      Assert.True(f.Get<double>("startedS") >= 2, "the first clip was not reported cached");
    }
  }

  [Fact]
  public void ConvertWithoutClipsOrWithABadClipSaysWhy() {
    using (var f = Ui.Shown()) {
      f.Profile("critic");
      var msg = f.Get<Label>("lblMsg");
      f.ClickStep("step3");
      // The message is checked without waiting, so it is set during the click itself.
      Assert.Equal("add the clips first", msg.Text);

      string bad = Path.Combine(Ui.Home, "notes.wav");
      // A .wav holding text makes the engine fail. The message then names the path in Firebrick
      // and no output is listed.
      File.WriteAllText(bad, "not media");
      f.Get<ListBox>("lstClips").Items.Add(bad);
      f.ClickStep("step3");
      Assert.True(Ui.Until(() => Idle(f)));
      Assert.Contains(bad, msg.Text);
      Assert.Equal(Color.Firebrick, msg.ForeColor);
      Assert.Empty(f.Get<List<string>>("outputs"));
    }
  }
}
}
