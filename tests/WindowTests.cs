/*
 * Exercises the window without converting anything. List and form handlers are called by
 * reflection, and private fields are set to fake a busy, finished or reset state. Settings are
 * checked across fresh windows sharing one home folder, where window.json lives. Engine output is
 * fed straight into Line, then UpdateStats is called, and the asserts read the bar, message, log
 * and figures.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace FreeVoiceConvert.Tests {
public class WindowTests {
  [Fact]
  public void ClipListTakesDropsMovesAndRemoves() {
    using (var f = Ui.Shown()) {
      var list = f.Get<ListBox>("lstClips");
      // Dropping three file names appends them in drop order.
      list.Call("OnDragDrop", new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { "a", "b", "c" }), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
      Assert.Equal(new[] { "a", "b", "c" }, list.Items.Cast<string>());

      list.SelectedIndex = 1;
      // Alt+Up moves the selected item up one place, and the selection follows it from index 1 to
      // 0.
      list.Call("OnKeyDown", new KeyEventArgs(Keys.Alt | Keys.Up));
      Assert.Equal(new[] { "b", "a", "c" }, list.Items.Cast<string>());
      Assert.Equal(0, list.SelectedIndex);
      // The top item cannot move up, so the order stays the same.
      list.Call("OnKeyDown", new KeyEventArgs(Keys.Alt | Keys.Up));
      Assert.Equal(new[] { "b", "a", "c" }, list.Items.Cast<string>());
      list.ClearSelected(); list.SelectedIndex = 2;
      // The last item cannot move down either.
      list.Call("OnKeyDown", new KeyEventArgs(Keys.Alt | Keys.Down));
      Assert.Equal(new[] { "b", "a", "c" }, list.Items.Cast<string>());
      list.ClearSelected(); list.SelectedIndex = 1;
      // Item a moves from index 1 to 2, and the selection moves with it.
      list.Call("OnKeyDown", new KeyEventArgs(Keys.Alt | Keys.Down));
      Assert.Equal(new[] { "b", "c", "a" }, list.Items.Cast<string>());
      Assert.Equal(2, list.SelectedIndex);

      // This selects b at index 0 as well as a at index 2. Delete removes both and leaves c, so
      // the list allows a multiple selection.
      list.SelectedIndices.Add(0);
      list.Call("OnKeyDown", new KeyEventArgs(Keys.Delete));
      Assert.Equal(new[] { "c" }, list.Items.Cast<string>());

      list.Items.Add("d");
      list.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == "Remove all").PerformClick();
      Assert.Empty(list.Items);
    }
  }

  [Fact]
  public void SettingsComeBackInANewWindowUpToAMissingKey() {
    var place = new Rectangle(40, 30, 600, 650);
    using (var f = Ui.Shown()) {
      f.Get<RadioButton>("rBoth").Checked = true;
      f.Get<CheckBox>("chkTop").Checked = true;
      f.Bounds = place;
      // The next window must restore the choices, the topmost flag and the exact bounds.
      f.Close();
    }
    using (var f = Ui.Shown()) {
      Assert.True(f.Get<RadioButton>("rBoth").Checked);
      Assert.False(f.Get<RadioButton>("rOne").Checked);
      Assert.True(f.TopMost);
      Assert.Equal(place, f.Bounds);
      f.Get<CheckBox>("chkTop").Checked = false;
    }

    // This file holds export before top and the size. The asserts show the export taken from it
    // while topmost and the width are not. Restoring therefore stops at a key this file lacks, and
    // the settings after that key are not read from it.
    File.WriteAllText(Path.Combine(Ui.Home, "window.json"),
      "{\"profile\":null,\"voice\":\"convert\",\"quality\":\"speech\",\"export\":\"stitched\",\"top\":true,\"x\":50,\"y\":50,\"w\":700,\"h\":700}");
    using (var f = Ui.Shown()) {
      Assert.True(f.Get<RadioButton>("rStitch").Checked);
      Assert.False(f.Get<CheckBox>("chkTop").Checked);
      Assert.NotEqual(700, f.Width);
    }
  }

  [Fact]
  public void NewTaskEmptiesAnIdleWindowOnly() {
    using (var f = Ui.Shown()) {
      var list = f.Get<ListBox>("lstClips");
      var bar = f.Get<ProgressBar>("bar");
      list.Items.Add("a.wav");
      f.Set("outputs", new List<string> { "a.converted.wav" });
      bar.Value = 500; f.Set("totalS", 60.0); f.Set("doneS", 30.0);
      // An unstarted Process in proc is enough to count as busy, so New task leaves the list and
      // the bar as they are.
      f.Set("proc", new Process());
      f.ClickStep("newTask");
      Assert.Single(list.Items);
      Assert.Equal(500, bar.Value);

      f.Set("proc", null);
      // Once proc is null, New task clears the clips, outputs, bar and both times, and the figure
      // reads 0:00 / 0:00.
      f.ClickStep("newTask");
      Assert.Empty(list.Items);
      Assert.Empty(f.Get<List<string>>("outputs"));
      Assert.Equal(0, bar.Value);
      Assert.Equal(0.0, f.Get<double>("totalS"));
      Assert.Equal(0.0, f.Get<double>("doneS"));
      Assert.Equal("CONVERTED 0:00 / 0:00", f.Get<Control>("hDone").AccessibleName);
    }
  }

  [Fact]
  public void EngineLinesDriveTheBarMessageLogAndFigures() {
    using (var f = Ui.Shown()) {
      var bar = f.Get<ProgressBar>("bar");
      var msg = f.Get<Label>("lblMsg");
      // A line starting with @ carries JSON. A pct of 42.37 becomes 423.7 tenths, which is cut to
      // 423, not rounded to 424.
      f.Call("Line", "@{\"pct\": 42.37}");
      Assert.Equal(423, bar.Value);
      // The bar value is clamped to 0..1000, so 150 gives 1000 and -5 gives 0.
      f.Call("Line", "@{\"pct\": 150}");
      Assert.Equal(1000, bar.Value);
      f.Call("Line", "@{\"pct\": -5}");
      Assert.Equal(0, bar.Value);

      f.Call("Line", "@{\"error\": \"cannot read x.wav\"}");
      Assert.Equal("cannot read x.wav", msg.Text);
      Assert.Equal(Color.Firebrick, msg.ForeColor);

      // A line after @ that is not JSON goes to the log unchanged.
      f.Call("Line", "@not json");
      Assert.Contains("@not json", f.Get<TextBox>("txtLog").Text);

      // 125 s shows as 2:05 and 3725 s as 1:02:05, so hours appear only when there are any. 125 /
      // 3725 is about 3.36 %, shown as 3 %.
      f.Call("Line", "@{\"total_s\": 3725, \"done_s\": 125}");
      f.Call("UpdateStats");
      Assert.Equal("CONVERTED 2:05 / 1:02:05", f.Get<Control>("hDone").AccessibleName);
      Assert.Equal("CONVERTED 3 %", f.Get<Label>("lblPct").Text);
    }
  }

  [Fact]
  public void TheTimerShowsACpuReading() {
    using (var f = Ui.Shown()) {
      var cpu = f.Get<Control>("hCpu");
      // The label starts as the bare "CPU", and the timer fills in a whole-number reading within 5
      // s.
      Assert.True(Ui.Until(() => cpu.AccessibleName != "CPU", 5));
      Assert.Matches(@"^CPU \d+%$", cpu.AccessibleName);
    }
  }
}
}
