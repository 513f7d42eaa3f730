/*
 * Tests the uninstall window, which lists programs from the registry's Uninstall key. Each test
 * writes its own entries under HKCU through App, and Dispose deletes them after the test. Ui.Shell
 * captures what a button launches, so assertions compare commands: msiexec for an MSI product
 * code, the Programs and Features applet for other uninstall strings, and the apps settings page
 * when there is none.
 */
using Microsoft.Win32;

namespace EvneTia.Tests;

// Entries are written under HKCU in Mono's registry and removed afterwards.
public sealed class CareUninstallFormTests : IDisposable
{
    const string Root = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    const string Guid = "{0E5E7A1A-1234-4C3D-9ABC-0123456789AB}";
    /// <summary>
    /// Subkey names written so far; the count also names the next key, EvneTiaTest0, EvneTiaTest1
    /// and so on.
    /// </summary>
    readonly List<string> keys = new();

    void App(string name, string version, string? command, int systemComponent = 0)
    {
        var key = "EvneTiaTest" + keys.Count;
        using var k = Registry.CurrentUser.CreateSubKey(Root + "\\" + key);
        k.SetValue("DisplayName", name); k.SetValue("DisplayVersion", version); k.SetValue("Publisher", "EvneTia Test");
        // A null command leaves UninstallString unset, which the list shows as removal through
        // settings.
        if (command != null) k.SetValue("UninstallString", command);
        // Only a nonzero SystemComponent is written; the list is expected to skip such entries.
        if (systemComponent != 0) k.SetValue("SystemComponent", systemComponent);
        keys.Add(key);
    }

    public void Dispose()
    {
        using var root = Registry.CurrentUser.OpenSubKey(Root, true);
        // With throwOnMissingSubKey false, keys already gone don't fail disposal, and root? covers
        // a missing Uninstall key.
        foreach (var key in keys) root?.DeleteSubKeyTree(key, false);
    }

    static CareUninstallForm Open(Dashboard d) => Ui.Open<CareUninstallForm>(d, "프로그램 삭제");

    static void Select(CareUninstallForm form, string name) =>
        Ui.Find<ListView>(form).Items.Cast<ListViewItem>().Single(x => x.Text == name).Selected = true;

    [Fact]
    public void ListShowsEachNameAndVersionOnceAndSkipsSystemComponents()
    {
        // Two entries differing only in letter case with the same version should show once, while
        // the 2.0 entry shows separately; rows are filtered to names starting with EvneTia, so the
        // hidden system component is the other entry that must not appear.
        App("EvneTia Twice", "1.0", null);
        App("evnetia twice", "1.0", null);
        App("EvneTia Twice", "2.0", "/opt/evnetia/uninstall");
        App("EvneTia Hidden", "1.0", null, systemComponent: 1);
        App("", "1.0", null);
        using var d = Ui.Dashboard();
        var rows = Ui.Find<ListView>(Open(d)).Items.Cast<ListViewItem>()
            .Where(x => x.Text.StartsWith("EvneTia", StringComparison.OrdinalIgnoreCase)).Select(x => x.SubItems[2].Text + " " + x.SubItems[3].Text);
        // The third and fourth columns hold the version and the removal route: through settings
        // without an uninstaller, or with one.
        Assert.Equal(new[] { "1.0 설정에서 제거", "2.0 제거기 있음" }, rows);
    }

    [Fact]
    public void RepairAsksForASelectionThenGivesGuidance()
    {
        App("EvneTia Broken", "1.0", null);
        using var d = Ui.Dashboard();
        var form = Open(d);
        // Without a selection, repair shows no message box and only sets the status line.
        Assert.Empty(Ui.Click(form, "삭제 실패 복구"));
        Assert.Equal("복구할 프로그램을 먼저 선택하세요.", Ui.Status(form));
        Select(form, "EvneTia Broken");
        Assert.Contains(Ui.Click(form, "삭제 실패 복구", DialogResult.OK), b => b.StartsWith("강제 삭제 대신 안전 복구|'EvneTia Broken'의 제거가 실패했나요?"));
        Assert.Equal("삭제 실패 복구 안내 제공 · 자동 강제 삭제는 아직 지원하지 않습니다.", Ui.Status(form));
    }

    [Fact]
    public void UninstallRunsMsiexecForAProductCodeAndOtherwiseProgramsAndFeatures()
    {
        // "MsiExec.exe /X{guid}" is expected to launch as "msiexec.exe /x {guid}" with the product
        // code as a separate argument; a plain executable path leads to appwiz.cpl rather than to
        // the path itself.
        App("EvneTia Msi App", "1.0", "MsiExec.exe /X" + Guid);
        App("EvneTia Exe App", "2.0", "/opt/evnetia/uninstall --quiet");
        App("EvneTia Bare App", "3.0", null);
        using var d = Ui.Dashboard();
        var form = Open(d);

        Assert.Empty(Ui.Shell(() => Ui.Click(form, "정상 제거 실행")));
        Assert.Equal("제거할 프로그램을 먼저 선택하세요.", Ui.Status(form));

        Select(form, "EvneTia Msi App");
        // Answering No at the confirmation launches nothing.
        Assert.Empty(Ui.Shell(() => Ui.Click(form, "정상 제거 실행", DialogResult.No)));
        Assert.Equal(new[] { "msiexec.exe /x " + Guid }, Ui.Shell(() => Ui.Click(form, "정상 제거 실행")));
        Assert.StartsWith("선택한 MSI 제품 제거기를 실행했습니다.", Ui.Status(form));

        Select(form, "EvneTia Exe App");
        Assert.Equal(new[] { "appwiz.cpl " }, Ui.Shell(() => Ui.Click(form, "정상 제거 실행")));
        Assert.StartsWith("설치 프로그램 창을 열었습니다.", Ui.Status(form));

        Select(form, "EvneTia Bare App");
        Assert.Equal(new[] { "ms-settings:appsfeatures " }, Ui.Shell(() => Ui.Click(form, "정상 제거 실행")));
    }

    [Fact]
    public void ForceRetryStopsOnlyTheAppsOwnProcessesThenUninstallsAgain()
    {
        // A copy of sleep named evnetiaprobe runs as the app's own process next to an unrelated
        // sleep; its /I install command is still run as a /x removal.
        App("evnetiaprobe", "1.0", "MsiExec.exe /I" + Guid);
        App("evnetia", "1.0", null);
        App("evn", "1.0", null);
        using var probe = Ui.Sleep("evnetiaprobe");
        using var other = Ui.Sleep();
        try
        {
            using var d = Ui.Dashboard();
            var form = Open(d);
            // A three-letter name is refused as too short to identify its processes, and nothing
            // is launched.
            Select(form, "evn");
            Assert.Empty(Ui.Shell(() => Ui.Click(form, "강제 중지 후 재삭제")));
            Assert.Equal("앱 이름이 짧아 정확하게 식별할 수 없습니다.", Ui.Status(form));

            Select(form, "evnetiaprobe");
            List<string> boxes = new();
            Assert.Equal(new[] { "msiexec.exe /x " + Guid }, Ui.Shell(() => boxes = Ui.Click(form, "강제 중지 후 재삭제")));
            Assert.Contains(boxes, b => b.StartsWith("강제 중지 별도 승인|앱: evnetiaprobe\n일치하는 프로세스 1개"));
            // Only the process matching the app exits; the unrelated sleep keeps running.
            Assert.True(probe.WaitForExit(5000));
            Assert.False(other.HasExited);

            Select(form, "evnetia");
            // With the probe already exited and no uninstall string, the retry ends at the apps
            // settings page.
            Assert.Equal(new[] { "ms-settings:appsfeatures " }, Ui.Shell(() => Ui.Click(form, "강제 중지 후 재삭제")));
        }
        finally { foreach (var p in new[] { probe, other }) if (!p.HasExited) p.Kill(); }
    }
}
