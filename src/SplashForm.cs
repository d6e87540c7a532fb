/*
 * The startup splash that Launcher shows while the runtime loads. A timer reads the status file
 * a few times a second; its last non-empty line, "percent|text", sets the progress bar and the
 * status text. The window closes itself once the percent reaches 100, because the desktop window
 * is then up, or once the runtime process has exited, because nothing is left to wait for.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

internal sealed class SplashForm : Form
{
    private readonly Process childProcess;
    private readonly string statusFile;
    private readonly ProgressBar progressBar = new ProgressBar();
    private readonly Label statusLabel = new Label();
    private readonly Timer statusTimer = new Timer();

    internal SplashForm(Process childProcess, string statusFile, string iconPath)
    {
        this.childProcess = childProcess;
        this.statusFile = statusFile;

        Text = Launcher.AppDisplayTitle;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(460, 150);
        BackColor = Color.White;
        // Launcher hands over a fallback icon path that may be missing, and a missing icon must
        // not stop the launch.
        if (File.Exists(iconPath))
        {
            Icon = new Icon(iconPath);
        }

        var titleLabel = new Label();
        titleLabel.Text = Launcher.AppDisplayTitle;
        titleLabel.Font = new Font(Font.FontFamily, 13F, FontStyle.Bold);
        titleLabel.SetBounds(20, 18, 420, 30);
        var buildLabel = new Label();
        buildLabel.Text = Launcher.AppBuildTag;
        buildLabel.ForeColor = Color.Gray;
        buildLabel.SetBounds(20, 50, 420, 20);
        progressBar.Style = ProgressBarStyle.Continuous;
        progressBar.SetBounds(20, 82, 420, 16);
        statusLabel.SetBounds(20, 108, 420, 24);
        Controls.AddRange(new Control[] { titleLabel, buildLabel, progressBar, statusLabel });

        statusTimer.Interval = 200;
        statusTimer.Tick += OnStatusTimerTick;
        statusTimer.Start();
    }

    private void OnStatusTimerTick(object sender, EventArgs e)
    {
        int percent = 0;
        try
        {
            string[] lines = File.ReadAllLines(statusFile, Encoding.UTF8);
            string last = Array.FindLast(lines, line => !String.IsNullOrWhiteSpace(line));
            int separator = last == null ? -1 : last.IndexOf('|');
            // A line that does not parse leaves the window as it was.
            if (separator > 0 && Int32.TryParse(last.Substring(0, separator).Trim(), out percent))
            {
                // The bar throws outside 0 to 100, so a value beyond it is held at the nearer end.
                progressBar.Value = Math.Max(0, Math.Min(100, percent));
                statusLabel.Text = last.Substring(separator + 1).Trim();
            }
        }
        catch (IOException)
        {
            // The runtime may be writing the file at this moment; the next tick reads it again.
        }

        if (percent >= 100 || childProcess.HasExited)
        {
            statusTimer.Stop();
            Close();
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            statusTimer.Dispose();
        }
        base.Dispose(disposing);
    }
}
