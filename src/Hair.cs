/*
 * A small read-only indicator control that shows a grey caption, a value text under it and a thin
 * bar along its bottom edge. Set stores a 0–1 fraction and the text, then repaints, and OnPaint
 * draws from those stored fields.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace FreeVoiceConvert {
internal class Hair : Control {
  private readonly string label;
  private readonly bool invert, warn;
  private double value = 0;
  private string text = "–";
  public Hair(string label, bool warn = false, bool invert = false) {
    this.label = label; this.warn = warn; this.invert = invert;
    DoubleBuffered = true; Dock = DockStyle.Fill;
    Margin = new Padding(0, 0, 10, 0);
    AccessibleRole = AccessibleRole.Indicator; AccessibleName = label;
  }
  public void Set(double v, string t) {
    // NaN becomes 0 and other values are clamped to 0–1, so 1.4 gives 1 and -0.2 gives 0.
    v = double.IsNaN(v) ? 0 : Math.Max(0, Math.Min(1, v));
    value = v; text = t; AccessibleName = label + " " + t; Invalidate();
  }
  protected override void OnPaint(PaintEventArgs e) {
    var g = e.Graphics;
    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
    using (var font = new Font("Consolas", 7.5f, FontStyle.Bold))
    using (var val = new Font("Consolas", 10f, FontStyle.Bold)) {
      g.DrawString(label, font, Brushes.Gray, 0, 0);
      g.DrawString(text, val, SystemBrushes.ControlText, 0, 13);
    }
    // invert affects only the warning colour, not the bar length: with invert and value 0.05, used
    // is 0.95, so the bar turns red.
    double used = invert ? (1 - value) : value;
    Color c = !warn ? Color.LimeGreen : used > 0.9 ? Color.Red : used > 0.7 ? Color.Orange : Color.LimeGreen;
    int y = Height - 3;
    using (var pen = new Pen(Color.FromArgb(60, 128, 128, 128)))
      g.DrawLine(pen, 0, y, Width - 1, y);
    using (var pen = new Pen(c))
      g.DrawLine(pen, 0, y, Math.Max(1, (int)((Width - 1) * value)), y);
  }
}
}
