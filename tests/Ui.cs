using System.Diagnostics;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvneTia.Tests;

// Drives the real forms: finds their controls, clicks them, and answers their message boxes.
static class Ui
{
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "evnetia-home");

    static Ui()
    {
        // The program's settings.json goes under this folder, never the user's own.
        if (Directory.Exists(Home)) Directory.Delete(Home, true);
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Home);
        // Programs in the build output's shell folder are found before same-named ones elsewhere
        // on PATH.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(AppContext.BaseDirectory, "shell") + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    public static void Settings(string json)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(CarePreferences.Location)!);
        File.WriteAllText(CarePreferences.Location, json);
    }

    public static Dashboard Dashboard()
    {
        // Consent is already stored, so no first-run box appears.
        Settings("{\"Consented\":true}");
        return Show(new Dashboard());
    }

    // Buttons click only on a shown form.
    public static T Show<T>(T form) where T : Form
    {
        form.Show();
        return form;
    }

    // Opens a form the way the dashboard's button does.
    public static T Open<T>(Dashboard dashboard, string button) where T : Form
    {
        Click(dashboard, button);
        // Last picks the newest owned form of that type if several are open.
        return dashboard.OwnedForms.OfType<T>().Last();
    }

    // Puts recorders for the Windows shell targets first on PATH while the action runs; returns what they were started with.
    public static List<string> Shell(Action action)
    {
        var dir = Path.Combine(Home, "recorder");
        var log = Path.Combine(dir, "log");
        Directory.CreateDirectory(dir);
        File.Delete(log);
        foreach (var name in new[] { "ms-settings:startupapps", "ms-settings:appsfeatures", "ms-settings:network-status", "services.msc", "appwiz.cpl", "msiexec.exe" })
            File.WriteAllText(Path.Combine(dir, name), $"#!/bin/sh\necho \"$(basename \"$0\") $*\" >> {log}\n");
        // The scripts run only with the execute bit set.
        Process.Start("chmod", $"+x -R {dir}")!.WaitForExit();
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", dir + ":" + path);
        try { action(); }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
        // A launched script may write after the action returns. Wait up to 2.5 s (50 × 50 ms),
        // then 100 ms more for later lines.
        for (int i = 0; i < 50 && !File.Exists(log); i++) Thread.Sleep(50);
        Thread.Sleep(100);
        return File.Exists(log) ? File.ReadAllLines(log).ToList() : new();
    }

    /// <summary>
    /// Depth first, including controls nested at any level.
    /// </summary>
    public static IEnumerable<T> All<T>(Control root) where T : Control =>
        root.Controls.Cast<Control>().SelectMany(c => (c is T t ? new[] { t } : Array.Empty<T>()).Concat(All<T>(c)));

    public static T Find<T>(Control root, string text) where T : Control => All<T>(root).Single(c => c.Text == text);

    public static T Find<T>(Control root) where T : Control => All<T>(root).Single();

    // Clicks a button and answers every message box it shows; returns their captions and texts.
    public static List<string> Click(Control root, string button, DialogResult answer = DialogResult.Yes) =>
        Answer(answer, () => Find<Button>(root, button).PerformClick());

    public static List<string> Answer(DialogResult answer, Action action)
    {
        var seen = new List<string>();
        // A Windows Forms timer ticks on the UI thread, so it still fires while a modal box runs
        // its own message loop.
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            // Setting DialogResult closes the box and changes OpenForms, so the list is copied
            // first.
            foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToArray())
            {
                seen.Add(box.Text + "|" + MessageText(box));
                box.DialogResult = answer;
            }
        };
        timer.Start();
        action();
        return seen;
    }

    static string MessageText(Form box) =>
        box.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(box) as string ?? "";

    // Starts `sleep 60`, under another name where one is given.
    public static Process Sleep(string? name = null)
    {
        var file = "sleep";
        // Running a copy makes the process carry the given name. Overwriting allows reruns.
        if (name != null) File.Copy("/bin/sleep", file = Path.Combine(Home, name), true);
        return Process.Start(new ProcessStartInfo(file, "60") { UseShellExecute = false })!;
    }

    // Lets the form's messages run until done() holds, for up to 4 seconds.
    public static void Pump(Func<bool> done)
    {
        // 200 rounds × 20 ms = 4 s.
        for (int i = 0; i < 200 && !done(); i++) { Application.DoEvents(); Thread.Sleep(20); }
    }

    // The status line: the one label outside the form's button row.
    public static string Status(Form form) => All<Label>(form).Single(l => l.Parent is not FlowLayoutPanel).Text;
}
