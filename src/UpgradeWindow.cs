/*
 * Shared colors and app icon for the dialogs, plus a topmost progress dialog without a control box
 * that other threads update through SetStatus and close through Finish. Both post their work to
 * the UI thread and do nothing before the window handle exists; the done flag covers a Finish that
 * arrives that early, since OnShown then closes the window at once.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

static class Palette {
    /// <summary>
    /// Returns null when the icon can't be extracted, so callers must allow a missing logo.
    /// </summary>
    internal static Image Logo() {
        // The launcher's own app icon.
        try { return System.Drawing.Icon.ExtractAssociatedIcon(System.Reflection.Assembly.GetExecutingAssembly().Location).ToBitmap(); }
        catch { return null; }
    }
    internal static readonly Color Ink = Color.FromArgb(20, 16, 25);
    internal static readonly Color Gold = Color.FromArgb(224, 184, 92);
    internal static readonly Color Cyan = Color.FromArgb(127, 243, 255);
}

// Small non-modal dialog shown while the launcher updates itself.
sealed class UpgradeWindow : Form {
    readonly Label status;
    /// <summary>
    /// Volatile because Finish may set it on another thread while OnShown reads it on the UI
    /// thread.
    /// </summary>
    volatile bool done;
    internal UpgradeWindow() {
        Text = "Actualizando Raldelix Games"; Width = 460; Height = 170;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
        ControlBox = false; StartPosition = FormStartPosition.CenterScreen;
        BackColor = Palette.Ink; ForeColor = Color.White; Font = new Font("Segoe UI", 10);
        TopMost = true;
        Label title = new Label { Text = "Actualizando Raldelix Games", Left = 22, Top = 18, Width = 400, Height = 28,
            Font = new Font("Segoe UI", 13, FontStyle.Bold), ForeColor = Palette.Gold };
        status = new Label { Text = "Esperando a que se cierre el launcher…", Left = 24, Top = 52, Width = 400, Height = 22, ForeColor = Palette.Cyan };
        ProgressBar bar = new ProgressBar { Left = 24, Top = 84, Width = 396, Height = 14, Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 30 };
        Controls.AddRange(new Control[] { title, status, bar });
    }
    protected override void OnShown(EventArgs e) { base.OnShown(e); if (done) Close(); }
    /// <summary>
    /// Exceptions from posting to a closing window are swallowed.
    /// </summary>
    internal void Finish() { done = true; try { if (IsHandleCreated) BeginInvoke(new Action(Close)); } catch { } }
    internal void SetStatus(string text) { try { if (IsHandleCreated) BeginInvoke(new Action(() => status.Text = text)); } catch { } }
}
