using System;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Windows.Forms;

/// <summary>
/// The launcher's window. The updater works on a thread of its own; a timer shows its text and
/// its two bars, so the window never waits on the work.
/// </summary>
internal class LauncherWindow : Form
{
    internal readonly Updater Updater;
    internal readonly Label Status = new Label();
    private readonly ProgressBar fileBar = new ProgressBar();
    private readonly ProgressBar totalBar = new ProgressBar();
    private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
    private readonly string exe;
    private readonly string address;

    [STAThread]
    private static void Main(string[] args)
    {
        Application.EnableVisualStyles();
        Application.Run(new LauncherWindow(AppDomain.CurrentDomain.BaseDirectory,
            Path.GetFileName(Application.ExecutablePath), args));
    }

    internal LauncherWindow(string root, string selfName, string[] args)
    {
        exe = Path.Combine(root, selfName);
        Updater = new Updater(root, selfName);
        if (args.Length > 0) Updater.SetBase(address = args[0]);
        Text = Lang.T("Launcher");
        ClientSize = new System.Drawing.Size(480, 100);
        Status.SetBounds(10, 10, 460, 30);
        fileBar.SetBounds(10, 45, 460, 20);
        totalBar.SetBounds(10, 70, 460, 20);
        fileBar.Maximum = totalBar.Maximum = 1000;
        Controls.AddRange(new Control[] { Status, fileBar, totalBar });
        FormClosing += delegate { Updater.Stop = true; };
        timer.Interval = 100;
        timer.Tick += delegate { Tick(); };
        timer.Start();
        new Thread(Updater.Run) { IsBackground = true }.Start();
    }

    private static void Draw(ProgressBar bar, long done, long size)
    {
        bar.Value = (int)Math.Min(bar.Maximum, done * bar.Maximum / Math.Max(1, size));
    }

    private void Tick()
    {
        Status.Text = Updater.Text;
        Draw(fileBar, Updater.FileDone, Updater.FileSize);
        Draw(totalBar, Updater.TotalDone, Updater.TotalSize);
        if (Updater.Now != Updater.Stage.Restart) return;
        // A running exe can be renamed aside but not overwritten, so the new one takes its name.
        timer.Stop();
        string old = exe + ".old";
        if (File.Exists(old)) File.Delete(old);
        File.Move(exe, old);
        File.Move(Updater.NewLauncher, exe);
        Process.Start(exe, address ?? "");
        Close();
    }
}
