/*
 * Samples system load into public fields, with fractions for Cpu and Gpu and bytes for memory. CPU
 * use and free RAM are read from performance counters on every Read call. GPU use and video memory
 * are read on a background task. That task queries nvidia-smi if it answered at construction, and
 * otherwise uses Windows GPU counters. Gpu stays -1 until a background reading sets it.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Threading.Tasks;

namespace FreeVoiceConvert {
internal class SysMeters {
  public double Cpu, RamFree, RamTotal, VramFree, VramTotal;
  public double Gpu = -1;
  PerformanceCounter cpu, ram;
  readonly bool nvidia;
  bool busy;
  PerformanceCounter[] gpuEngines = new PerformanceCounter[0], gpuMem = new PerformanceCounter[0];
  DateTime lastEngineScan = DateTime.MinValue;

  public SysMeters() {
    // The first sample of a rate counter is 0, so it is taken here and the first Read gets a real
    // value.
    try { cpu = new PerformanceCounter("Processor", "% Processor Time", "_Total"); cpu.NextValue(); } catch { }
    try { ram = new PerformanceCounter("Memory", "Available MBytes"); } catch { }
    try { RamTotal = new Microsoft.VisualBasic.Devices.ComputerInfo().TotalPhysicalMemory; } catch { }
    nvidia = Run("nvidia-smi", "-L") != null;
    if (!nvidia) {
      try {
        // Without nvidia-smi, total VRAM is the largest AdapterRAM among adapters, and a missing
        // value counts as 0.
        using (var s = new ManagementObjectSearcher("SELECT AdapterRAM FROM Win32_VideoController"))
          foreach (ManagementObject mo in s.Get()) VramTotal = Math.Max(VramTotal, Convert.ToDouble(mo["AdapterRAM"] ?? 0));
      } catch { }
    }
  }

  public void Read() {
    try { if (cpu != null) Cpu = cpu.NextValue() / 100; } catch { }
    // The counter gives megabytes, so 2048 becomes 2147483648 bytes.
    try { if (ram != null) RamFree = ram.NextValue() * 1048576; } catch { }
    // While a background read runs, later calls still update CPU and RAM but skip the GPU.
    if (busy) return;
    busy = true;
    Task.Run(() => {
      try {
        if (nvidia) ReadNvidia(); else ReadCounters();
      } catch { }
      busy = false;
    });
  }
  void ReadNvidia() {
    // Only the first output line is used, e.g. "35, 6000, 8192" gives Gpu 0.35 and VramFree 6000
    // MiB in bytes.
    var fields = Run("nvidia-smi", "--query-gpu=utilization.gpu,memory.free,memory.total --format=csv,noheader,nounits")?.Split('\n')[0].Split(',');
    if (fields == null || fields.Length < 3) return;
    Gpu = double.Parse(fields[0].Trim()) / 100;
    VramFree = double.Parse(fields[1].Trim()) * 1048576;
    VramTotal = double.Parse(fields[2].Trim()) * 1048576;
  }
  void ReadCounters() {
    // Counter instances are rebuilt every ten seconds or more. The scanning call only primes them
    // and returns, so Gpu keeps its previous value for that round.
    if ((DateTime.Now - lastEngineScan).TotalSeconds > 10) {
      lastEngineScan = DateTime.Now;
      // The counters of the last scan are released before they are replaced.
      foreach (var c in gpuEngines.Concat(gpuMem)) c.Dispose();
      try {
        var cat = new PerformanceCounterCategory("GPU Engine");
        gpuEngines = cat.GetInstanceNames().Where(n => n.Contains("engtype_3D"))
          .Select(n => new PerformanceCounter("GPU Engine", "Utilization Percentage", n)).ToArray();
        foreach (var c in gpuEngines) c.NextValue();
        var m = new PerformanceCounterCategory("GPU Adapter Memory");
        gpuMem = m.GetInstanceNames().Select(n => new PerformanceCounter("GPU Adapter Memory", "Dedicated Usage", n)).ToArray();
      } catch { gpuEngines = new PerformanceCounter[0]; }
      return;
    }
    double u = 0;
    foreach (var c in gpuEngines) { try { u += c.NextValue(); } catch { } }
    // Percentages of all 3D engine instances are summed, so 60 + 70 gives 1 after the cap.
    Gpu = Math.Min(1, u / 100);
    double used = 0;
    foreach (var c in gpuMem) { try { used = Math.Max(used, c.NextValue()); } catch { } }
    // Used memory is the largest dedicated usage among adapters. VramFree only updates once a
    // total is known.
    if (VramTotal > 0) VramFree = Math.Max(0, VramTotal - used);
  }
  static string Run(string exe, string args) {
    try {
      using (var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true })) {
      string o = p.StandardOutput.ReadToEnd();
      p.WaitForExit(3000);
      // The output is returned only on exit code 0; a start failure or any exception gives null.
      return p.ExitCode == 0 ? o : null;
      }
    } catch { return null; }
  }
}
}
