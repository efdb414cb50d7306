using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Mono's Windows Forms crashes the test host when forms are made on several threads.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FreeVoiceConvert.Tests {
/// <summary>
/// Runs MainForm as Program.Main does, under one fresh FVC_HOME for the whole process (MainForm
/// reads it once), with stubs/ as the working folder as stubs/start has it.
/// </summary>
static class Ui {
  public static readonly string Home = Path.Combine(Path.GetTempPath(), "fvc-tests-" + Guid.NewGuid().ToString("N"));
  const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

  static Ui() {
    Environment.SetEnvironmentVariable("FVC_HOME", Home);
    Environment.SetEnvironmentVariable("PATH", Environment.GetEnvironmentVariable("PATH") + ":" +
      Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dotnet", "tools"));
    Environment.CurrentDirectory = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
  }

  /// <summary>A shown window, once its engine check (and a first install) has ended.</summary>
  public static MainForm Shown() {
    var f = new MainForm();
    f.Show();
    Assert.True(Until(() => f.Get<Label>("lblMsg").Text != "checking the engine" && f.Get<Label>("lblMsg").Text != "installing", 180));
    return f;
  }

  public static T Get<T>(this MainForm f, string name) => (T)typeof(MainForm).GetField(name, Any).GetValue(f);
  public static void Set(this MainForm f, string name, object value) => typeof(MainForm).GetField(name, Any).SetValue(f, value);
  public static object Call(this object o, string name, params object[] args) => o.GetType().GetMethod(name, Any).Invoke(o, args);

  /// <summary>A user's click on a step label.</summary>
  public static void ClickStep(this MainForm f, string label) => f.Get<Label>(label).Call("OnClick", EventArgs.Empty);

  /// <summary>Pumps the window's events until the condition holds or the seconds have passed.</summary>
  public static bool Until(Func<bool> done, double seconds = 60) {
    var end = DateTime.Now.AddSeconds(seconds);
    while (!done()) {
      if (DateTime.Now > end) return false;
      Application.DoEvents();
      Thread.Sleep(10);
    }
    return true;
  }

  /// <summary>Runs a program to its end and gives its output.</summary>
  public static string Run(string exe, string args) {
    using (var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true })) {
      string o = p.StandardOutput.ReadToEnd();
      p.WaitForExit();
      return o;
    }
  }

  /// <summary>A clip made by ffmpeg from one of its lavfi sources, in a fresh folder.</summary>
  public static string Clip(string name, string source) {
    string dir = Path.Combine(Home, "clips-" + Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(dir);
    string path = Path.Combine(dir, name);
    Run("ffmpeg", "-v error -y -f lavfi -i " + source + " \"" + path + "\"");
    return path;
  }

  /// <summary>Saves a voice profile with the engine's profile command as PickVoice sends it, then
  /// loads the profiles as the window does after it.</summary>
  public static void Profile(this MainForm f, string name) {
    string voice = Clip(name + ".wav", "sine=f=220:d=2");
    int code = -1;
    f.Call("Py", "profile \"" + voice + "\" \"" + name + "\"", new Action<int>(c => code = c), false);
    Assert.True(Until(() => code >= 0));
    Assert.Equal(0, code);
    f.Call("LoadProfiles");
  }
}
}
