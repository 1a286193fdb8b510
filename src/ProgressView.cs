/*
 * Custom-painted progress control that draws four step headers, then either a recording waveform
 * or a progress bar with an activity strip beneath it. Value sets a clamped target percentage, and
 * a 33 ms timer eases the displayed value toward that target, refreshing the optional PercentLabel
 * and repainting on each tick. SetPhase picks the phase and current step, which decide the colors,
 * which drawing routines run and whether the timer keeps going. All motion is computed from
 * Environment.TickCount at paint time, so frames follow elapsed time rather than how many ticks
 * fired.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace RoShopWatcher.Client
{
    internal sealed class ProgressView : Control
    {
        /// <summary>
        /// Bold copy of Font for the current step label, built lazily in OnPaint and dropped
        /// whenever Font changes.
        /// </summary>
        private Font boldFont;
        private readonly Timer timer = new Timer();
        /// <summary>
        /// Index of the current step; -1 leaves no step current, and indices below it are drawn as
        /// finished.
        /// </summary>
        private int step = -1;
        private int target;
        /// <summary>
        /// Percentage actually drawn, moved toward target by Advance so the bar glides instead of
        /// jumping.
        /// </summary>
        private double shown;
        private UiPhase phase;
        /// <summary>
        /// Optional external label that mirrors the shown percentage; every use checks it for null.
        /// </summary>
        public Label PercentLabel { get; set; }

        /// <summary>
        /// Index-aligned with StepIcons; DrawSteps reads both arrays at indices 0 to 3.
        /// </summary>
        private static readonly string[] StepNames = { "記録", "解析", "保存", "送信" };
        private static readonly UiIconKind[] StepIcons =
        {
            UiIconKind.Signal, UiIconKind.Search, UiIconKind.Save, UiIconKind.CloudUp
        };

        public ProgressView()
        {
            // Double buffering with all painting in WM_PAINT keeps the frequent timer repaints
            // from flickering.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Height = 110;
            timer.Interval = 33;
            timer.Tick += delegate { Advance(); };
        }

        public int Minimum { get { return 0; } }
        public int Maximum { get { return 100; } }
        public UiPhase Phase { get { return phase; } }
        public int Value
        {
            get { return target; }
            // Clamping here keeps Advance from ever easing toward values outside 0..100; for
            // example 130 becomes 100.
            set { target = Math.Max(0, Math.Min(100, value)); EnsureTimer(); }
        }

        /// <summary>
        /// Changes the label color (muted when Idle) and text and may start the timer, but leaves
        /// the shown percentage to keep easing on its own.
        /// </summary>
        public void SetPhase(UiPhase value, int currentStep)
        {
            phase = value;
            step = currentStep;
            if (PercentLabel != null) PercentLabel.ForeColor = value == UiPhase.Idle ? Ui.Muted : Ui.Text;
            UpdatePercentText();
            EnsureTimer();
            Invalidate();
        }

        /// <summary>
        /// Only starts the timer; stopping is left to Advance once the phase is not animated and
        /// shown has reached target. The 0.4 threshold matches the snap threshold in Advance.
        /// </summary>
        private void EnsureTimer()
        {
            bool wantAnimation = Ui.IsAnimated(phase) || Math.Abs(shown - target) > 0.4;
            if (wantAnimation && !timer.Enabled) timer.Start();
        }

        /// <summary>
        /// Each tick covers 22% of the remaining gap, but at least 0.6, and snaps once within 0.4.
        /// From 0 toward 100: 22, then 39.16; a gap of 2 moves 0.6 instead of 0.44.
        /// </summary>
        private void Advance()
        {
            double gap = target - shown;
            if (Math.Abs(gap) > 0.4)
            {
                double move = gap * 0.22;
                if (Math.Abs(move) < 0.6) move = gap > 0 ? 0.6 : -0.6;
                shown += move;
            }
            else
            {
                shown = target;
            }

            UpdatePercentText();
            // Animated phases keep the timer running even at rest, because the waveform, glow and
            // dots are drawn from the clock.
            if (!Ui.IsAnimated(phase) && Math.Abs(shown - target) < 0.01) timer.Stop();
            Invalidate();
        }

        private void UpdatePercentText()
        {
            if (PercentLabel == null) return;
            // Recording leaves the label blank; otherwise shown is rounded with invariant
            // formatting, so 39.16 becomes "39%".
            string text = phase == UiPhase.Recording
                ? string.Empty
                : ((int)Math.Round(shown)).ToString(System.Globalization.CultureInfo.InvariantCulture) + "%";
            // Comparing first avoids reassigning identical text on every timer tick.
            if (PercentLabel.Text != text) PercentLabel.Text = text;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                timer.Dispose();
                if (boldFont != null) boldFont.Dispose();
            }
            base.Dispose(disposing);
        }

        protected override void OnFontChanged(EventArgs e)
        {
            // Clearing the cached bold font makes OnPaint rebuild it from the new Font on the next
            // paint.
            if (boldFont != null)
            {
                boldFont.Dispose();
                boldFont = null;
            }

            base.OnFontChanged(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Ui.Card);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            if (boldFont == null) boldFont = new Font(Font, FontStyle.Bold);
            int width = Width;
            // Below 80 px only the card background is painted.
            if (width < 80) return;
            // One timestamp per paint keeps every part of the frame in the same animation state.
            int now = Environment.TickCount;
            Color main = Ui.PhaseColor(phase);

            DrawSteps(g, width, main);

            // Recording fills everything below the step row with a full-height wave; other phases
            // draw the bar at y 32 and the activity strip from y 56.
            if (phase == UiPhase.Recording)
            {
                DrawWave(g, new Rectangle(0, 34, width, Math.Max(20, Height - 34)), now, main, 1f);
            }
            else
            {
                DrawBar(g, width, now, main);
                DrawActivity(g, new Rectangle(0, 56, width, Math.Max(20, Height - 56)), now, main);
            }
        }

        private void DrawSteps(Graphics g, int w, Color main)
        {
            float segment = w / 4f;
            for (int i = 0; i < 4; i++)
            {
                float x = i * segment;
                // Done marks every step finished; otherwise steps before step are finished and
                // step itself is current. With step 2: steps 0 and 1 use Ui.Success, step 2 uses
                // the phase color in bold, step 3 is gray.
                bool done = phase == UiPhase.Done || (i < step);
                bool current = !done && i == step;
                Color color = done ? Ui.Success : current ? main : Color.FromArgb(150, 156, 168);
                UiIcon.Draw(g, StepIcons[i], new RectangleF(x, 3, 18, 18), color, Ui.Card, 1.6f);
                // Text starts 24 px into the segment, past the 18 px icon, and gets the segment
                // width minus 26 px.
                TextRenderer.DrawText(g, StepNames[i], current ? boldFont : Font,
                    new Rectangle((int)x + 24, 2, (int)segment - 26, 20), color,
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine |
                    TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }

        private void DrawBar(Graphics g, int w, int now, Color main)
        {
            RectangleF bar = new RectangleF(0, 32, w, 10);
            using (GraphicsPath track = Ui.Round(bar, 5))
            {
                using (SolidBrush back = new SolidBrush(Ui.Track))
                    g.FillPath(back, track);

                // Clipping to the rounded track gives the square fill rounded ends; the clip copy
                // taken here is restored and disposed afterwards.
                Region previousClip = g.Clip;
                g.SetClip(track, CombineMode.Intersect);

                if (phase == UiPhase.Recording)
                {
                    float blockWidth = w * 0.28f;
                    float position = ((now % 1700) / 1700f) * (w + blockWidth) - blockWidth;
                    using (SolidBrush brush = new SolidBrush(main))
                        g.FillRectangle(brush, position, bar.Y, blockWidth, bar.Height);
                }
                else
                {
                    Color fillColor = phase == UiPhase.Done ? Ui.Success
                        : phase == UiPhase.Attention ? Ui.Warn : Ui.Accent;
                    // shown is a percentage of the full width, so 40 on a 300 px control fills 120
                    // px; fills under half a pixel are skipped.
                    float fillWidth = (float)(w * shown / 100.0);
                    if (fillWidth > 0.5f)
                    {
                        using (SolidBrush brush = new SolidBrush(fillColor))
                            g.FillRectangle(brush, 0, bar.Y, fillWidth, bar.Height);

                        if (Ui.IsAnimated(phase))
                        {
                            float glowWidth = 56;
                            // A 56 px highlight sweeps across the fill every 1300 ms, starting
                            // fully off the left edge and ending past fillWidth; left and right
                            // trim it to the filled part.
                            float glow = ((now % 1300) / 1300f) * (fillWidth + glowWidth) - glowWidth;
                            float left = Math.Max(0, glow);
                            float right = Math.Min(fillWidth, glow + glowWidth);
                            if (right > left)
                            {
                                using (SolidBrush brush = new SolidBrush(Color.FromArgb(90, 255, 255, 255)))
                                    g.FillRectangle(brush, left, bar.Y, right - left, bar.Height);
                            }
                        }
                    }
                }

                g.Clip = previousClip;
                previousClip.Dispose();
            }
        }

        private void DrawActivity(Graphics g, Rectangle area, int now, Color main)
        {
            if (phase == UiPhase.Recording || phase == UiPhase.Analyzing || phase == UiPhase.Saving)
            {
                // Analyzing and Saving use a calmer 0.55 amplitude wave; every other phase gets
                // the icon lane.
                DrawWave(g, area, now, main, phase == UiPhase.Recording ? 1f : 0.55f);
            }
            else
            {
                DrawLane(g, area, now);
            }
        }

        private void DrawWave(Graphics g, Rectangle area, int now, Color main, float amp)
        {
            const int bar = 8;
            // Bars sit on an 8 px pitch, each 4 px wide and inset 1 px, so a 400 px area holds 50
            // bars; at least one is drawn.
            int count = Math.Max(1, area.Width / bar);
            float mid = area.Y + area.Height / 2f;
            float availableHeight = area.Height - 6;
            float height = availableHeight * amp;
            using (SolidBrush brush = new SolidBrush(Color.FromArgb(190, main)))
            {
                for (int i = 0; i < count; i++)
                {
                    // The first factor (0..1) ripples along the bars on a fast cycle; the second
                    // (0.1..1) swells slowly, so level stays within 0..1.
                    double level = Math.Abs(Math.Sin(now / 420.0 + i * 0.42)) * (0.55 + 0.45 * Math.Sin(now / 1100.0 + i * 0.13));
                    // Height ranges from 15% to 100% of the scaled height, never under 4 px. With
                    // Height 110 in Recording the area is 76 px, giving 70 px at full level and
                    // 10.5 px at level 0.
                    float h = Math.Max(4, (float)(height * (0.15 + 0.85 * level)));
                    RectangleF rect = new RectangleF(i * bar + 1, mid - h / 2, 4, h);
                    using (GraphicsPath path = Ui.Round(rect, 2))
                        g.FillPath(brush, path);
                }
            }
        }

        private void DrawLane(Graphics g, Rectangle area, int now)
        {
            Color wire = phase == UiPhase.Done ? Ui.Success
                : phase == UiPhase.Attention ? Ui.Warn : Color.FromArgb(96, 102, 114);
            float cy = area.Y + area.Height / 2f;
            float iconSize = 26;
            UiIcon.Draw(g, UiIconKind.Monitor, new RectangleF(area.X, cy - iconSize / 2, iconSize, iconSize), wire, Ui.Card, 1.6f);
            UiIcon.Draw(g, UiIconKind.Cloud, new RectangleF(area.Right - iconSize - 2, cy - iconSize / 2, iconSize + 2, iconSize), wire, Ui.Card, 1.6f);

            // The line runs between the two icons with 10 px and 14 px gaps; if the area is too
            // narrow for it, only the icons are drawn.
            float x0 = area.X + iconSize + 10;
            float x1 = area.Right - iconSize - 14;
            if (x1 <= x0) return;
            using (Pen pen = new Pen(phase == UiPhase.Done ? Color.FromArgb(150, Ui.Success) : Color.FromArgb(190, 196, 208), 1.5f))
            {
                if (phase != UiPhase.Done) pen.DashStyle = DashStyle.Dash;
                g.DrawLine(pen, x0, cy, x1, cy);
            }

            if (phase == UiPhase.Sending)
            {
                const int dots = 6;
                for (int i = 0; i < dots; i++)
                {
                    // Six dots are spaced 1/6 apart on an 1800 ms loop; t is each dot's position
                    // along the line from 0 to 1.
                    double t = ((now % 1800) / 1800.0 + (double)i / dots) % 1.0;
                    float x = x0 + (float)((x1 - x0) * t);
                    // Opacity follows sin(πt), so dots fade in at the monitor, peak midway and
                    // fade out at the cloud; the clamp keeps FromArgb within 0..255.
                    int alpha = (int)(255 * Math.Sin(Math.PI * t));
                    RectangleF rect = new RectangleF(x - 4.5f, cy - 4.5f, 9, 9);
                    using (SolidBrush brush = new SolidBrush(Color.FromArgb(Math.Max(0, Math.Min(255, alpha)), Ui.Accent)))
                    using (GraphicsPath path = Ui.Round(rect, 2.5f))
                        g.FillPath(brush, path);
                }
            }
        }

    }
}
