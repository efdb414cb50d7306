/*
 * A Windows Forms front end for a Python engine script: it collects media files, writes a JSON job
 * file, starts the script as a child process and turns the script's output lines into progress,
 * stats and log text. Every child process goes through Run, which posts output lines and the exit
 * callback onto the UI thread. Only a process started as a job is kept in proc, and proc gates
 * STOP, NEW TASK and the CONVERT/STOP toggles. On Shown the saved settings load, then Check runs
 * the engine's dependency check, falls back to a PowerShell setup once per start, and loads the
 * voice profiles once the check passes. A one-second timer redraws the stats from fields that Line
 * fills in.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace FreeVoiceConvert {
    // The window is a front only: it picks files, shows progress, and runs
    // the Python engine that does the conversion.

    class MainForm : Form {
        // The engine lives next to this program; the heavy install goes to
        // %LOCALAPPDATA% (override with FVC_HOME).

        static readonly string Home = Environment.GetEnvironmentVariable("FVC_HOME")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FreeVoiceConvert");
        /// <summary>
        /// The venv's python.exe under Home. Check treats a missing file as "not installed" and
        /// starts the installer.
        /// </summary>
        static readonly string Python = Path.Combine(Home, "venv", "Scripts", "python.exe");

        /// <summary>
        /// Resolved from the program's own base directory, not from Home, so fvc.py and setup.ps1
        /// sit beside the executable while the venv they build lives under Home.
        /// </summary>
        static readonly string EngineDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "engine");
        static readonly string Fvc = Path.Combine(EngineDir, "fvc.py");
        /// <summary>
        /// Lives in Home, which SaveSettings creates before writing.
        /// </summary>
        static readonly string Settings = Path.Combine(Home, "window.json");
        /// <summary>
        /// One serializer serves progress lines, profile lists, job files and settings, all on the
        /// UI thread.
        /// </summary>
        readonly JavaScriptSerializer json = new JavaScriptSerializer();

        // Controls that outlive a single conversion.

        readonly Button btnVoice = new Button { Text = "SOURCE VOICE…", AutoSize = true };
        readonly ComboBox cmbProfile = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
        readonly Button btnAdd = new Button { Text = "ADD FILES…", AutoSize = true };
        readonly Button btnUp = new Button { Text = "▲", Width = 32 };
        readonly Button btnDown = new Button { Text = "▼", Width = 32 };
        readonly Button btnRemove = new Button { Text = "REMOVE", AutoSize = true };
        readonly Button btnClear = new Button { Text = "CLEAR", AutoSize = true };
        readonly ListBox lstClips = new ListBox { Dock = DockStyle.Fill, SelectionMode = SelectionMode.MultiExtended, AllowDrop = true, IntegralHeight = false };
        readonly RadioButton rConvert = new RadioButton { Text = "CONVERT", AutoSize = true, Checked = true };
        readonly RadioButton rKeep = new RadioButton { Text = "KEEP", AutoSize = true };
        readonly RadioButton rSpeech = new RadioButton { Text = "SPEECH (22 kHz, safest)", AutoSize = true, Checked = true };
        readonly RadioButton rStudio = new RadioButton { Text = "STUDIO (44.1 kHz, melody kept)", AutoSize = true };
        readonly RadioButton rOne = new RadioButton { Text = "ONE BY ONE", AutoSize = true, Checked = true };
        readonly RadioButton rStitch = new RadioButton { Text = "STITCHED", AutoSize = true };
        readonly RadioButton rBoth = new RadioButton { Text = "BOTH", AutoSize = true };
        readonly CheckBox chkClean = new CheckBox { Text = "CLEAN the input first", AutoSize = true, Checked = true };
        readonly CheckBox chkTop = new CheckBox { Text = "TOP", AutoSize = true };
        readonly Button btnGo = new Button { Text = "CONVERT", Width = 110, Height = 32 };
        readonly Button btnInstall = new Button { Text = "INSTALL", AutoSize = true };
        readonly Button btnShow = new Button { Text = "SHOW", AutoSize = true, Visible = false };
        /// <summary>
        /// A range of 0 to 1000 lets Line store the engine's 0–100 percentage in tenths. For
        /// example, 42.37 becomes 423.
        /// </summary>
        readonly ProgressBar bar = new ProgressBar { Dock = DockStyle.Fill, Maximum = 1000 };
        readonly Label lblMsg = new Label { AutoSize = false, Dock = DockStyle.Fill, Text = "checking the engine", TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
        readonly TextBox txtLog = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, Font = new Font("Consolas", 8f) };
        readonly LinkLabel lnkVersion = new LinkLabel { Text = "v" + Program.VERSION, AutoSize = true };
        readonly Label lblPct = new Label { AutoSize = true, Font = new Font("Consolas", 10.5f, FontStyle.Bold), ForeColor = Color.ForestGreen, Padding = new Padding(0, 7, 10, 0) };
        /// <summary>
        /// Job cells for the first grid row. UpdateStats feeds each one a fraction and a text
        /// through Set.
        /// </summary>
        readonly Hair hDone = new Hair("CONVERTED", false), hLeft = new Hair("TIME LEFT", false), hEnds = new Hair("ENDS AT", false), hRun = new Hair("RUNNING", false), hFps = new Hair("SPEED", false);
        /// <summary>
        /// System cells for the second grid row. The timer feeds them from meters.
        /// </summary>
        readonly Hair hCpu = new Hair("CPU", true), hRam = new Hair("RAM FREE", true, true), hGpu = new Hair("GPU", true), hVram = new Hair("VRAM FREE", true, true);
        readonly SysMeters meters = new SysMeters();
        /// <summary>
        /// This is a Windows Forms timer, so Tick runs on the UI thread and may touch controls and
        /// the progress fields that Line writes.
        /// </summary>
        readonly Timer tick = new Timer { Interval = 1000 };

        /// <summary>
        /// totalS and doneS are seconds of media reported by the engine. startedS is the doneS
        /// value at the moment timing began, so cached clips do not inflate the speed. fps stays 25
        /// until the engine sends one, and it only converts the rate into frames per second.
        /// </summary>
        double totalS, doneS, startedS, fps = 25;
        /// <summary>
        /// Stays null until the first progress line for a clip that is not cached arrives.
        /// </summary>
        DateTime? startedAt;
        bool autoResumed;

        List<Profile> profiles = new List<Profile>();
        /// <summary>
        /// Filled from the engine's "outputs" field. An empty list while progress exists means a
        /// job stopped partway, which Busy and UpdateStats show as RESUME and an orange percentage.
        /// </summary>
        List<string> outputs = new List<string>();
        /// <summary>
        /// Only the process started with job set. Check and profile runs never land here, so STOP
        /// cannot reach them.
        /// </summary>
        Process proc;
        bool ready;
        readonly Label step1, step3, newTask;

        public MainForm() {
            // The step labels act as buttons.

            step1 = StepButton("①  ADD FILES");
            step3 = StepButton("③  CONVERT");
            newTask = StepButton("NEW TASK");

            Text = "Free Voice Convert Equalizer";
            MinimumSize = new System.Drawing.Size(520, 560);
            Size = new System.Drawing.Size(560, 640);
            Font = new Font("Segoe UI", 9.5f);
            // ExtractAssociatedIcon can throw; if it does, the window keeps its default icon.
            try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // One grid for the whole window, one column of rows.

            var main = new TableLayoutPanel {
                Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(12),
            };
            Controls.Add(main);

            // The top row: title, TOP, version, INSTALL.

            var top = Row();
            top.Controls.Add(new Label { Text = "FREE VOICE CONVERT", AutoSize = true, Font = new Font("Consolas", 10f, FontStyle.Bold), Padding = new Padding(0, 6, 8, 0) });
            top.Controls.Add(chkTop);
            top.Controls.Add(lnkVersion);
            top.Controls.Add(btnInstall);
            main.Controls.Add(top);
            main.Controls.Add(Line());

            // Step 1: the list is the screen; its buttons stay out of the way.

            var pick = Row();
            pick.Controls.Add(step1);
            pick.Controls.Add(Pipe());
            pick.Controls.Add(newTask);
            main.Controls.Add(pick);
            main.Controls.Add(lstClips);
            main.Controls.Add(Line());

            // Step 2: how the result is exported.

            var mode = Row();
            mode.Controls.Add(Step("②  HOW TO EXPORT"));
            mode.Controls.Add(rOne); mode.Controls.Add(Pipe());
            mode.Controls.Add(rStitch); mode.Controls.Add(Pipe());
            mode.Controls.Add(rBoth);
            main.Controls.Add(mode);
            main.Controls.Add(Line());

            // Step 3: progress, checks/meters, log.

            var status = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 3, Height = 38 };
            status.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            status.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            status.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            status.Controls.Add(step3, 0, 0);
            status.Controls.Add(lblPct, 1, 0);
            status.Controls.Add(bar, 2, 0);
            main.Controls.Add(status);
            main.Controls.Add(lblMsg);
            var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 5, RowCount = 2 };
            for (int c = 0; c < 5; c++) grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            grid.Controls.Add(hDone, 0, 0);
            grid.Controls.Add(hLeft, 1, 0);
            grid.Controls.Add(hEnds, 2, 0);
            grid.Controls.Add(hRun, 3, 0);
            grid.Controls.Add(hFps, 4, 0);
            grid.Controls.Add(hCpu, 0, 1);
            grid.Controls.Add(hRam, 1, 1);
            grid.Controls.Add(hGpu, 2, 1);
            grid.Controls.Add(hVram, 3, 1);
            main.Controls.Add(grid);
            main.Controls.Add(txtLog);
            txtLog.Visible = false;
            // The styles match the order of main.Controls: title row, line, pick row, list (which
            // takes all leftover height), line, export row, line, status 44, message 26, meter
            // grid 82, log.
            foreach (var r in new[] {
                new RowStyle(SizeType.AutoSize), new RowStyle(SizeType.Absolute, 9),
                new RowStyle(SizeType.AutoSize), new RowStyle(SizeType.Percent, 100),
                new RowStyle(SizeType.Absolute, 9), new RowStyle(SizeType.AutoSize),
                new RowStyle(SizeType.Absolute, 9), new RowStyle(SizeType.Absolute, 44),
                new RowStyle(SizeType.Absolute, 26), new RowStyle(SizeType.Absolute, 82),
                new RowStyle(SizeType.AutoSize),
            }) main.RowStyles.Add(r);

            // Each second the stats are redrawn first, then meters.Read runs before the cells read
            // from it. A negative Gpu means no reading and shows a dash. A zero RAM or VRAM total
            // gives a fraction of 0 instead of dividing by zero.
            tick.Tick += delegate { UpdateStats(); meters.Read();
                hCpu.Set(meters.Cpu, string.Format("{0:0}%", meters.Cpu * 100));
                hRam.Set(meters.RamTotal > 0 ? meters.RamFree / meters.RamTotal : 0, Gb(meters.RamFree));
                hGpu.Set(meters.Gpu, meters.Gpu < 0 ? "–" : string.Format("{0:0}%", meters.Gpu * 100));
                hVram.Set(meters.VramTotal > 0 ? meters.VramFree / meters.VramTotal : 0,
                          meters.VramTotal > 0 ? Gb(meters.VramFree) : "–");
            };
            tick.Start();

            // Step actions: the two numbers start work; STOP and NEW TASK follow.

            step1.Click += delegate { PickClips(); };
            // Ignored while a job runs. Otherwise it clears the clips, outputs and progress, so
            // UpdateStats hides the percentage and Busy shows CONVERT rather than RESUME.
            newTask.Click += delegate { if (proc != null) return;
                lstClips.Items.Clear(); outputs.Clear(); bar.Value = 0; lblMsg.Text = "ready";
                totalS = doneS = startedS = 0; startedAt = null;
                UpdateStats(); Busy(false); };
            // Stops a running job; otherwise it starts one only once the engine check has passed.
            step3.Click += delegate { if (proc != null) Stop(); else if (ready) Convert(); };

            // Keyboard: Delete removes, Alt+Up and Alt+Down move the selection.

            lstClips.KeyDown += delegate(object s, KeyEventArgs e) {
                // Delete goes through btnRemove's handler, so keyboard, menu and button remove in
                // the same way.
                if (e.KeyCode == Keys.Delete) btnRemove.PerformClick();
                else if (e.Alt && e.KeyCode == Keys.Up) { MoveSelected(-1); e.Handled = true; }
                else if (e.Alt && e.KeyCode == Keys.Down) { MoveSelected(1); e.Handled = true; }
            };

            // Right click repeats the same actions.

            var menu = new ContextMenuStrip();
            menu.Items.Add("Move up", null, (s, e) => MoveSelected(-1));
            menu.Items.Add("Move down", null, (s, e) => MoveSelected(1));
            menu.Items.Add("Remove", null, (s, e) => btnRemove.PerformClick());
            menu.Items.Add("Remove all", null, (s, e) => lstClips.Items.Clear());
            lstClips.ContextMenuStrip = menu;

            // Wire up.

            btnVoice.Click += delegate { PickVoice(); };
            btnAdd.Click += delegate { PickClips(); };
            btnClear.Click += delegate { lstClips.Items.Clear(); };
            btnRemove.Click += delegate {
                // Indices are removed from highest to lowest, because removing a lower one first
                // would shift the rest. For example, with 1 and 3 selected, 3 goes and then 1.
                foreach (int i in lstClips.SelectedIndices.Cast<int>().OrderByDescending(x => x).ToList()) lstClips.Items.RemoveAt(i);
            };
            btnUp.Click += delegate { MoveSelected(-1); };
            btnDown.Click += delegate { MoveSelected(1); };
            btnGo.Click += delegate { if (proc != null) Stop(); else Convert(); };
            btnInstall.Click += delegate { Install(); };
            // explorer /select opens the folder with the first output highlighted. The returned
            // Process is only disposed, and it may be null.
            btnShow.Click += delegate { if (outputs.Count > 0) Process.Start("explorer.exe", "/select,\"" + outputs[0] + "\"")?.Dispose(); };
            // TOP is written at once, not only at close.
            chkTop.CheckedChanged += delegate { TopMost = chkTop.Checked; SaveSettings(); };
            lnkVersion.LinkClicked += delegate { Process.Start("https://voice-tool.example"); };
            lstClips.DragEnter += delegate(object s, DragEventArgs e) { e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None; };
            lstClips.DragDrop += delegate(object s, DragEventArgs e) {
                // The list's own DragEnter accepts only file drops, so a direct cast is used here.
                // The form's DragEnter accepts anything, so its drop falls back to an empty array.
                foreach (string f in (string[])e.Data.GetData(DataFormats.FileDrop)) lstClips.Items.Add(f);
            };
            AllowDrop = true;
            // Dropping anywhere on the form adds the files to the list too.
            DragEnter += delegate(object s, DragEventArgs e) { e.Effect = DragDropEffects.Copy; };
            DragDrop += delegate(object s, DragEventArgs e) {
                foreach (string f in (e.Data.GetData(DataFormats.FileDrop) as string[]) ?? new string[0]) lstClips.Items.Add(f);
            };

            // Settings are saved first, then the job's whole process tree is killed, so the engine
            // does not outlive the window.
            FormClosing += delegate { SaveSettings(); Stop(); };
            // Manual placement lets the Bounds set in LoadSettings take effect.
            StartPosition = FormStartPosition.Manual;
            // Settings load before Check, so savedProfile is known when LoadProfiles picks the
            // profile to select.
            Shown += delegate { LoadSettings(); Check(); };
        }

        // Labels that act as buttons; hover gives colour and an underline.

        static Label StepButton(string t) {
            var l = new Label {
                Text = t, AutoSize = true,
                Font = new Font("Consolas", 11f, FontStyle.Bold),
                ForeColor = Color.ForestGreen, Padding = new Padding(0, 6, 10, 0),
                Cursor = Cursors.Hand,
            };
            // Hover only highlights a label that is enabled; MouseLeave always restores the plain
            // look.
            l.MouseEnter += delegate { if (l.Enabled) { l.ForeColor = Color.LimeGreen; l.Font = new Font("Consolas", 11f, FontStyle.Bold | FontStyle.Underline); } };
            l.MouseLeave += delegate { l.ForeColor = Color.ForestGreen; l.Font = new Font("Consolas", 11f, FontStyle.Bold); };
            l.AccessibleRole = AccessibleRole.PushButton;
            // "③  CONVERT" becomes "CONVERT". "NEW TASK" has no leading digit and stays as it is.
            l.AccessibleName = t.TrimStart('①', '②', '③', ' ');
            return l;
        }

        static Label Step(string t) { return new Label { Text = t, AutoSize = true, Font = new Font("Consolas", 10.5f, FontStyle.Bold), ForeColor = Color.ForestGreen, Padding = new Padding(0, 7, 10, 0) }; }
        static Control Line() { return new Panel { Height = 1, Dock = DockStyle.Top, BackColor = Color.FromArgb(90, 128, 128, 128), Margin = new Padding(0, 4, 0, 4) }; }
        static Label Pipe() { return new Label { Text = "|", AutoSize = true, ForeColor = Color.Gray, Font = new Font("Consolas", 10.5f, FontStyle.Bold), Padding = new Padding(0, 4, 0, 0) }; }

        static FlowLayoutPanel Row() { return new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true }; }

        /// <summary>
        /// Builds a row with a 70-pixel bold title followed by a wrapping panel that holds the
        /// given controls.
        /// </summary>
        static Control Group(string title, params Control[] cs) {
            var r = Row();
            r.Controls.Add(new Label { Text = title, Width = 70, Font = new Font("Segoe UI", 9f, FontStyle.Bold), Padding = new Padding(0, 5, 0, 0) });
            var inner = new FlowLayoutPanel { AutoSize = true, WrapContents = true };
            foreach (var c in cs) inner.Controls.Add(c);
            r.Controls.Add(inner);
            return r;
        }

        /// <summary>
        /// Moves the item at SelectedIndex, the first selected one, by d places. A move past either
        /// end does nothing; for example, index 0 with d = -1 gives j = -1 and returns. Selecting j
        /// afterwards lets repeated Alt+Up keep moving the same item.
        /// </summary>
        void MoveSelected(int d) {
            int i = lstClips.SelectedIndex, j = i + d;
            if (i < 0 || j < 0 || j >= lstClips.Items.Count) return;
            var item = lstClips.Items[i];
            lstClips.Items.RemoveAt(i);
            lstClips.Items.Insert(j, item);
            lstClips.ClearSelected();
            lstClips.SelectedIndex = j;
        }

        /// <summary>
        /// With job set, the process becomes proc, which disables INSTALL and turns CONVERT into
        /// STOP. Check and profile builds pass false so they run beside the UI state.
        /// </summary>
        void Run(string exe, string args, Action<int> done, bool job = true) {
            var si = new ProcessStartInfo(exe, args) {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
            };
            // The child gets the resolved Home even when the variable was unset, so both sides use
            // one folder. Unbuffered UTF-8 output lets each progress line arrive as it is printed
            // and decode to match the StandardOutputEncoding set above.
            si.EnvironmentVariables["FVC_HOME"] = Home;
            si.EnvironmentVariables["PYTHONUNBUFFERED"] = "1";
            si.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8";
            var p = new Process { StartInfo = si, EnableRaisingEvents = true };
            // A null Data marks the end of the stream. Each line is posted to the UI thread in
            // arrival order.
            p.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { if (e.Data != null) BeginInvoke(new Action(() => Line(e.Data))); };
            p.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) { if (e.Data != null) BeginInvoke(new Action(() => Line(e.Data))); };
            // Exited is raised off the UI thread and can come before the last output lines are
            // read: WaitForExit waits for them, so their posts come before the handler's, which is
            // posted back with BeginInvoke before it touches controls or proc.
            p.Exited += delegate { p.WaitForExit(); BeginInvoke(new Action(() => {
                int code = p.ExitCode;
                // proc == p keeps the late exit of an older process from clearing a newer job.
                // Busy(false) runs before done, so the callback sees the idle state.
                if (job && proc == p) { proc = null; Busy(false); }
                done(code);
                // Disposed only after ExitCode has been read.
                p.Dispose();
            })); };
            try {
                p.Start();
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                // proc is set only after Start succeeds. If Start throws, the process never runs,
                // its Exited never fires and the callback is not reached; only the red message
                // shows.
                if (job) { proc = p; Busy(true); }
            } catch (Exception ex) {
                lblMsg.Text = "could not start: " + ex.Message;
                lblMsg.ForeColor = Color.Firebrick;
            }
        }

        /// <summary>
        /// Runs the engine script with the venv's Python, passing the quoted script path ahead of
        /// the subcommand.
        /// </summary>
        void Py(string args, Action<int> done, bool job = true) { Run(Python, Q(Fvc) + " " + args, done, job); }

        /// <summary>
        /// Wraps the string in double quotes, escaping any embedded quote with a backslash.
        /// </summary>
        static string Q(string s) { return "\"" + s.Replace("\"", "\\\"") + "\""; }

        // Progress lines arrive as JSON behind an @ sign; everything else is log.

        void Line(string s) {
            // Called on the UI thread for each stdout and stderr line; blank lines are dropped.
            var line = s.Trim();
            if (line.Length == 0) return;
            if (line.StartsWith("@")) {
                try {
                    // "@{...}" loses the @ and parses as a JSON object. A line that fails to parse
                    // is written to the log instead.
                    var v = json.Deserialize<Dictionary<string, object>>(line.Substring(1));
                    object o;
                    // Scaled by 10 and clamped to the bar's range. For example, 57.3 gives 573,
                    // while 120 gives 1000.
                    if (v.TryGetValue("pct", out o)) bar.Value = Math.Max(0, Math.Min(bar.Maximum, (int)(System.Convert.ToDouble(o) * 10)));
                    if (v.TryGetValue("msg", out o)) { lblMsg.Text = o.ToString(); lblMsg.ForeColor = SystemColors.ControlText; }
                    // Checked after msg, so a line carrying both ends with the error text shown in
                    // red.
                    if (v.TryGetValue("error", out o)) { lblMsg.Text = o.ToString(); lblMsg.ForeColor = Color.Firebrick; }
                    if (v.TryGetValue("total_s", out o)) totalS = System.Convert.ToDouble(o);
                    if (v.TryGetValue("fps", out o)) fps = System.Convert.ToDouble(o);
                    if (v.TryGetValue("done_s", out o)) { doneS = System.Convert.ToDouble(o);
                        // Timing starts at the first done_s that names a clip and is not marked
                        // cached. It starts only once per job, because Convert and NEW TASK reset
                        // startedAt.
                        if (startedAt == null && v.ContainsKey("clip") && !v.ContainsKey("cached")) { startedAt = DateTime.Now; startedS = doneS; } }
                    // JavaScriptSerializer returns JSON arrays as ArrayList. An empty array leaves
                    // the previous outputs in place.
                    if (v.TryGetValue("outputs", out o) && o is ArrayList a && a.Count > 0) {
                        outputs = a.Cast<object>().Select(x => x.ToString()).ToList();
                        btnShow.Visible = true;
                    }
                } catch { txtLog.AppendText(line + Environment.NewLine); }
            } else txtLog.AppendText(line + Environment.NewLine);
        }

        /// <summary>
        /// With totalS 600, doneS 120 and no outputs, an idle step3 reads RESUME.
        /// </summary>
        void Busy(bool b) {
            btnGo.Text = b ? "STOP" : "CONVERT";
            step3.Text = b ? "③  STOP" : totalS > 0 && doneS > 0 && outputs.Count == 0 ? "③  RESUME" : "③  CONVERT";
            btnInstall.Enabled = !b; // never swap the running Python out from under it
            btnVoice.Enabled = !b && ready;
        }

        void Stop() {
            // Does nothing once the process has exited. proc itself is cleared by the Exited
            // handler in Run, not here.
            try { if (proc != null && !proc.HasExited) KillTree(proc.Id); } catch { }
        }

        /// <summary>
        /// /T takes the whole child tree and /F forces it.
        /// </summary>
        static void KillTree(int pid) { // taskkill reaches the ffmpeg / python children
            try { Process.Start(new ProcessStartInfo("taskkill", "/T /F /PID " + pid) { CreateNoWindow = true, UseShellExecute = false }).Dispose(); } catch { }
        }

        // The engine is ready once its own dependency check passes.

        void Check() {
            // No venv Python means nothing is installed yet, so the single automatic install
            // starts.
            if (!File.Exists(Python)) {
                SetReady(false, "installing");
                Resume();
                return;
            }
            // While a job runs, the check is skipped and ready keeps its value.
            if (proc != null) return;
            // Exit code 0 marks the engine ready and loads the profiles; any other code goes to
            // Resume.
            Py("check", delegate(int c) {
                SetReady(c == 0, c == 0 ? "ready" : "some parts are missing");
                if (c == 0) LoadProfiles(); else Resume();
            }, job: false);
        }

        // One automatic install attempt per start; a failure after that
        // waits for the INSTALL button.

        void Resume() {
            // After the first automatic attempt, only the message changes.
            if (autoResumed) {
                lblMsg.Text = "the installation stopped (see the log); press INSTALL to go on";
                return;
            }
            autoResumed = true;
            Install();
        }

        /// <summary>
        /// INSTALL is visible only while the engine is not ready.
        /// </summary>
        void SetReady(bool r, string msg) { ready = r; lblMsg.Text = msg; btnInstall.Visible = !r; btnVoice.Enabled = r; btnGo.Enabled = r; }

        // The installer writes to %LOCALAPPDATA% and needs no Administrator.

        void Install() {
            txtLog.Clear(); txtLog.Visible = true; bar.Value = 0; lblMsg.Text = "installing";
            // The full path to Windows PowerShell in the system directory. Bypass applies to this
            // one process, so the local execution policy does not stop setup.ps1.
            string ps = Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe");
            Run(ps, "-NoProfile -ExecutionPolicy Bypass -File " + Q(Path.Combine(EngineDir, "setup.ps1")),
                delegate(int c) {
                    // On success, the recheck follows and then loads the profiles. On failure,
                    // Resume is not called again.
                    if (c == 0) { txtLog.Visible = false; Check(); }
                    else lblMsg.Text = "the installation stopped (see the log); it goes on by itself at the next start, or press INSTALL";
                });
        }

        void LoadProfiles() {
            // Runs synchronously on the UI thread, so the window waits until the script exits.
            // Only stdout is read.
            var si = new ProcessStartInfo(Python, Q(Fvc) + " profiles") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
            si.EnvironmentVariables["FVC_HOME"] = Home;
            using (var p = Process.Start(si)) {
                // Only lines starting with "[" count, and the last one is parsed as the profile
                // list. If there are none, the current profiles and box stay as they are.
                var lists = p.StandardOutput.ReadToEnd().Split('\n').Where(l => l.Trim().StartsWith("[")).ToList();
                // The output is read to the end before waiting, so a full pipe cannot stall the
                // child.
                p.WaitForExit();
                if (lists.Count == 0) return;
                profiles = json.Deserialize<List<Profile>>(lists.Last());
            }
            // the box is hidden: first entry is used silently
            string keep = (cmbProfile.SelectedItem as Profile)?.id ?? savedProfile;
            // The current selection wins, then the saved id. If neither matches, or both are null,
            // the first profile is used.
            cmbProfile.Items.Clear();
            foreach (var p in profiles) cmbProfile.Items.Add(p);
            int i = profiles.FindIndex(p => p.id == keep);
            if (cmbProfile.Items.Count > 0) cmbProfile.SelectedIndex = i >= 0 ? i : 0;
        }

        /// <summary>
        /// The filter matches every file; whether ffmpeg can read it is decided later by the
        /// engine.
        /// </summary>
        const string Media = "Any audio or video file (everything ffmpeg reads)|*.*";

        void PickClips() {
            using (var dlg = new OpenFileDialog {
                Multiselect = true, Filter = Media,
            })
                if (dlg.ShowDialog(this) == DialogResult.OK) foreach (var f in dlg.FileNames) lstClips.Items.Add(f);
        }

        /// <summary>
        /// The profile is named after the file name without its extension; for example, "voice
        /// take2.wav" becomes "voice take2". On success the profiles reload and the first one with
        /// that name is selected. With thenConvert, the conversion that asked for a voice then
        /// continues.
        /// </summary>
        void PickVoice(bool thenConvert = false) {
            using (var dlg = new OpenFileDialog { Filter = Media, Title = "A clean recording of the voice (10 to 30 seconds of speech)" })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                var name = Path.GetFileNameWithoutExtension(dlg.FileName);
                savedProfile = null;
                Py("profile " + Q(dlg.FileName) + " " + Q(name), delegate(int c) {
                    if (c != 0) return;
                    LoadProfiles();
                    int i = profiles.FindIndex(p => p.name == name);
                    if (i >= 0) cmbProfile.SelectedIndex = i;
                    if (thenConvert) Convert();
                }, job: false);
            }
        }

        void Convert() {
            var profile = cmbProfile.SelectedItem as Profile;
            // With no profile, a voice is asked for first and Convert runs again once it is built.
            // Cancelling the dialog ends both.
            if (profile == null) { PickVoice(thenConvert: true); return; }
            if (lstClips.Items.Count == 0) { lblMsg.Text = "add the clips first"; return; }
            // Reset before each job, so stats, RESUME and the explorer call see only this job's
            // progress.
            outputs.Clear(); btnShow.Visible = false; txtLog.Clear(); bar.Value = 0;
            totalS = doneS = startedS = 0; startedAt = null;
            var job = new Dictionary<string, object> {
                { "clips", lstClips.Items.Cast<string>().ToList() },
                { "profile", profile.dir },
                { "voice", "convert" }, // the conversion is the point; KEEP stays an option
                { "quality", "speech" }, // always the 22 kHz speech route
                { "export", rStitch.Checked ? "stitched" : (rBoth.Checked ? "both" : "individual") }, // one by one converts each file on its own; stitched joins them first; both gives both
                { "clean", true }, // always cleaned; the CLEAN box is not shown
                { "steps", 30 },
            };
            // The GUID keeps job file names apart. UTF-8 without a BOM leaves the JSON text
            // starting at the first byte.
            var path = Path.Combine(Path.GetTempPath(), "fvc-job-" + Guid.NewGuid() + ".json");
            File.WriteAllText(path, json.Serialize(job), new UTF8Encoding(false));
            SaveSettings();
            // The job file is deleted whatever the exit code. The folder opens only after a clean
            // exit that reported outputs.
            Py("run " + Q(path), delegate(int c) {
                try { File.Delete(path); } catch { }
                if (c == 0 && outputs.Count > 0)
                    Process.Start("explorer.exe", "/select,\"" + outputs[0] + "\"")?.Dispose();
            });
        }

        /// <summary>
        /// Divides by 1024³. For example, 8589934592 bytes gives "8.0 GB".
        /// </summary>
        static string Gb(double b) { return string.Format("{0:0.0} GB", b / 1073741824.0); }

        /// <summary>
        /// Rounds, and clamps negative values to 0. Under an hour it gives m:ss; for example, 125.4
        /// gives "2:05" and 3725 gives "1:02:05".
        /// </summary>
        static string Clock(double sec) {
            int t = (int)Math.Max(0, Math.Round(sec));
            return t < 3600 ? string.Format("{0}:{1:00}", t / 60, t % 60)
                            : string.Format("{0}:{1:00}:{2:00}", t / 3600, t / 60 % 60, t % 60);
        }

        // Elapsed is real time since the first clip that was not cached; time
        // left, end time and speed follow from the rate since then. The label
        // beside the bar shows the whole job's percentage.

        void UpdateStats() {
            bool run = proc != null;
            double frac = totalS > 0 ? doneS / totalS : 0;
            // Rounds down, so 99.9 % still shows 99 until the job completes.
            int pct = (int)Math.Floor(frac * 100);
            hDone.Set(frac, Clock(doneS) + " / " + Clock(totalS));
            // Shown while running, or after a stop with partial progress and no outputs. In the
            // stopped case it turns orange with "CONVERTED", and it is cleared once outputs exist.
            if (totalS > 0 && (run || doneS > 0) && outputs.Count == 0) {
                lblPct.Text = run ? string.Format("{0} %", pct) : string.Format("CONVERTED {0} %", pct);
                lblPct.ForeColor = run ? Color.ForestGreen : Color.DarkOrange;
            } else lblPct.Text = "";
            // At least half a second of media must be done since timing began; otherwise the first
            // estimates would swing wildly.
            if (run && startedAt != null && doneS - startedS > 0.5) {
                double elapsed = (DateTime.Now - startedAt.Value).TotalSeconds;
                // Rate is media seconds per real second. With startedS 0, doneS 60 after 30 s, and
                // totalS 300: rate is 2, left is 120 s, spent is 30/150 = 0.2, and speed at fps 25
                // is 50 fps.
                double rate = (doneS - startedS) / Math.Max(elapsed, 0.001);
                double left = Math.Max(0, (totalS - doneS) / rate);
                double spent = elapsed / Math.Max(elapsed + left, 1);
                hLeft.Set(spent, Clock(left));
                hEnds.Set(spent, DateTime.Now.AddSeconds(left).ToString("HH:mm"));
                hRun.Set(spent, Clock(elapsed));
                hFps.Set(rate, string.Format("{0:0.0} fps", rate * fps));
            } else {
                // While running without an estimate yet, the cells show an ellipsis; while idle
                // they show a dash.
                string dash = run ? "…" : "–";
                hLeft.Set(0, dash); hEnds.Set(0, dash); hRun.Set(0, dash); hFps.Set(0, "–");
            }
        }

        // The last profile, options, top flag, and window place live in the
        // home folder, so the next start opens where the last ended.

        string savedProfile;

        /// <summary>
        /// The keys are read in order, so a missing key or a wrong type ends the load there:
        /// earlier values are kept and later ones stay at their defaults.
        /// </summary>
        void LoadSettings() {
            try {
                var s = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Settings));
                savedProfile = s["profile"] as string;
                rKeep.Checked = (string)s["voice"] == "keep"; rConvert.Checked = !rKeep.Checked;
                rStudio.Checked = (string)s["quality"] == "studio"; rSpeech.Checked = !rStudio.Checked;
                var exp = (string)s["export"];
                rStitch.Checked = exp == "stitched";
                rBoth.Checked = exp == "both";
                rOne.Checked = exp == "individual";
                chkClean.Checked = (bool)s["clean"];
                chkTop.Checked = (bool)s["top"];
                object x, y, w, h;
                // The window is placed only when all four values exist and the rectangle overlaps
                // some screen's working area.
                if (s.TryGetValue("x", out x) && s.TryGetValue("y", out y) && s.TryGetValue("w", out w) && s.TryGetValue("h", out h)) {
                    var r = new Rectangle(System.Convert.ToInt32(x), System.Convert.ToInt32(y), System.Convert.ToInt32(w), System.Convert.ToInt32(h));
                    if (Screen.AllScreens.Any(sc => sc.WorkingArea.IntersectsWith(r))) Bounds = r; // never off-screen
                }
            } catch { }
        }

        /// <summary>
        /// When the window is maximized or minimized, RestoreBounds is stored, so the next start
        /// opens at the normal size. Home is created first, and any write error is ignored.
        /// </summary>
        void SaveSettings() {
            try {
            Directory.CreateDirectory(Home);
            File.WriteAllText(Settings, json.Serialize(new Dictionary<string, object> {
                { "profile", (cmbProfile.SelectedItem as Profile)?.id },
                { "voice", rKeep.Checked ? "keep" : "convert" },
                { "quality", rStudio.Checked ? "studio" : "speech" },
                { "export", rStitch.Checked ? "stitched" : (rBoth.Checked ? "both" : "individual") },
                { "clean", chkClean.Checked },
                { "top", chkTop.Checked },
                { "x", (WindowState == FormWindowState.Normal ? Bounds : RestoreBounds).X },
                { "y", (WindowState == FormWindowState.Normal ? Bounds : RestoreBounds).Y },
                { "w", (WindowState == FormWindowState.Normal ? Bounds : RestoreBounds).Width },
                { "h", (WindowState == FormWindowState.Normal ? Bounds : RestoreBounds).Height },
            }));
            } catch { }
        }
    }
}
