/*
 * A Windows Forms tool that lists installed programs and starts their removal. LoadApps reads the
 * Uninstall registry keys from both the machine and user hives, in both the 64-bit and 32-bit
 * views. It merges duplicates and fills the `entries` list and the list view in the same order.
 * The buttons then act on the selected row: Uninstall starts an MSI removal or opens a Windows
 * settings page, ForceRetry first ends processes whose name matches the app, and Repair only shows
 * guidance. The constructor calls LoadApps, so the list is filled before any button can be used.
 */
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace EvneTia;
sealed class CareUninstallForm : Form
{
    /// <summary>
    /// Single selection means Selected only ever reads the first selected index.
    /// </summary>
    private readonly ListView apps = new() { Dock = DockStyle.Fill, FullRowSelect = true, View = View.Details, MultiSelect = false };
    private readonly Label status = new() { AutoSize = true, ForeColor = Color.LightCyan, Text = "목록을 읽고 있습니다." };
    /// <summary>
    /// Command is the quiet uninstall string when one exists, otherwise the normal one, or empty.
    /// Key is the registry subkey name.
    /// </summary>
    private record App(string Name, string Publisher, string Version, string Command, string Key);
    /// <summary>
    /// Items here sit at the same positions as the rows in `apps`, so Selected can look them up by
    /// row index. Both must be rebuilt together.
    /// </summary>
    private readonly List<App> entries = new();
    public CareUninstallForm()
    {
        Text = "PC CARE | 설치 프로그램 관리 · 제거 복구"; Size = new(1020, 680); BackColor = Color.FromArgb(7, 22, 41); ForeColor = Color.White;
        var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 92, Padding = new(9) };
        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 43, Padding = new(10) };
        bottom.Controls.Add(status);
        apps.BackColor = Color.FromArgb(13, 39, 69); apps.ForeColor = Color.White;
        apps.Columns.Add("설치 앱", 330); apps.Columns.Add("게시자", 200); apps.Columns.Add("버전", 110); apps.Columns.Add("삭제 가능", 110);
        Controls.Add(apps); Controls.Add(bottom); Controls.Add(top);
        Add(top, "목록 새로고침", LoadApps); Add(top, "정상 제거 실행", Uninstall); Add(top, "삭제 실패 복구", Repair); Add(top, "강제 중지 후 재삭제", ForceRetry);
        Add(top, "Windows 앱 설정", () => Open("ms-settings:appsfeatures"));
        var caution = new Label { Text = "주의: 제거 실패 시 시스템 폴더·레지스트리를 자동 강제 삭제하지 않습니다. 정상 제거기를 다시 확인하고 사용자가 잔여 항목을 검토합니다.", AutoSize = true, ForeColor = Color.LightBlue, MaximumSize = new(960, 0) };
        top.Controls.Add(caution);
        LoadApps();
    }
    private void Add(Control target, string label, Action action)
    {
        var b = new Button { Text = label, Width = 175, Height = 38 };
        // Errors from any button action are shown in the status label instead of reaching the
        // message loop.
        b.Click += (_, _) => { try { action(); } catch (Exception x) { status.Text = "오류: " + x.Message; } };
        target.Controls.Add(b);
    }
    private void Open(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    private void LoadApps()
    {
        entries.Clear(); apps.Items.Clear();
        // This loops over four hive and view combinations, so one app registered in several of
        // them is collected more than once before the merge below.
        foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                // Skips a hive or view that cannot be opened, such as one blocked by missing
                // access rights.
                try
                {
                    using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                    using var parent = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                    if (parent is null) continue;
                    foreach (var sub in parent.GetSubKeyNames())
                        try
                        {
                            using var k = parent.OpenSubKey(sub);
                            var name = k?.GetValue("DisplayName") as string ?? "";
                            // Skips entries with a blank display name, and entries whose
                            // SystemComponent DWORD is 1.
                            if (string.IsNullOrWhiteSpace(name) || k?.GetValue("SystemComponent") is int sc && sc == 1) continue;
                            var command = k?.GetValue("QuietUninstallString") as string ?? k?.GetValue("UninstallString") as string ?? "";
                            entries.Add(new(name, k?.GetValue("Publisher") as string ?? "", k?.GetValue("DisplayVersion") as string ?? "", command, sub));
                        }
                        catch { }
                }
                catch { }
            }
        // Merges rows on name plus a NUL plus version, ignoring case, and keeps the first one
        // found. For example, "Foo" 1.0 found in the 64-bit machine view and again under the
        // current user stays only as the machine row.
        var unique = entries.GroupBy(x => x.Name + "\0" + x.Version, StringComparer.OrdinalIgnoreCase).Select(x => x.First()).OrderBy(x => x.Name).ToList();
        entries.Clear(); entries.AddRange(unique);
        // The last column shows whether an uninstall command was found.
        foreach (var x in entries) apps.Items.Add(new ListViewItem(new[] { x.Name, x.Publisher, x.Version, string.IsNullOrEmpty(x.Command) ? "설정에서 제거" : "제거기 있음" }));
        status.Text = $"확인된 설치 항목 {entries.Count}개 · Windows 필수 구성 요소와 공유 파일 강제 삭제 금지";
    }
    private App? Selected() => apps.SelectedIndices.Count == 0 ? null : entries[apps.SelectedIndices[0]];
    private void Uninstall()
    {
        var selected = Selected();
        if (selected is null) { status.Text = "제거할 프로그램을 먼저 선택하세요."; return; }
        var confirm = MessageBox.Show($"선택: {selected.Name}\n게시자: {selected.Publisher}\n제거 프로그램을 실행할까요? Windows 확인창이 나타날 수 있습니다.", "프로그램 제거 승인", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        if (confirm != DialogResult.Yes) return;
        var command = selected.Command;
        if (string.IsNullOrWhiteSpace(command)) { Open("ms-settings:appsfeatures"); return; }
        // Captures a 36-character braced GUID that follows "msiexec /I", "msiexec /X" or a bare
        // "/X". For example, "MsiExec.exe /I{…}" matches, and the product is then removed with /x
        // even though /I was registered.
        var match = Regex.Match(command, @"(?i)(?:msiexec(?:\.exe)?\s+/(?:I|X)\s*|/X\s*)\{([A-F0-9\-]{36})\}");
        if (match.Success)
        {
            var guid = match.Groups[1].Value;
            // The doubled braces in the interpolated string produce the literal braces around the
            // GUID.
            Process.Start(new ProcessStartInfo("msiexec.exe", $"/x {{{guid}}}") { UseShellExecute = true });
            status.Text = "선택한 MSI 제품 제거기를 실행했습니다. 완료 후 새로고침하세요.";
            return;
        }
        // Commands that are not MSI are never run directly. The user removes the app from the
        // Programs and Features window instead.
        Open("appwiz.cpl");
        status.Text = "설치 프로그램 창을 열었습니다. 이름과 게시자를 확인하고 제거하세요.";
    }
    private void ForceRetry()
    {
        var selected = Selected();
        if (selected is null) { status.Text = "먼저 설치 앱을 선택하세요."; return; }
        var protectedNames = new[] { "system", "idle", "services", "lsass", "csrss", "wininit", "smss", "registry", "svchost", "dwm", "explorer" };
        var name = selected.Name.Trim();
        // Names under four characters are refused, which keeps very short names from matching
        // unrelated processes.
        if (name.Length < 4) { status.Text = "앱 이름이 짧아 정확하게 식별할 수 없습니다."; return; }
        // A process qualifies only if its name equals the app's display name exactly, ignoring
        // case, and is not on the protected list. Processes whose name cannot be read are left
        // out.
        var targets = Process.GetProcesses().Where(p => { try { return !protectedNames.Contains(p.ProcessName, StringComparer.OrdinalIgnoreCase) && string.Equals(p.ProcessName, name, StringComparison.OrdinalIgnoreCase); } catch { return false; } }).ToArray();
        // Uninstall asks for its own confirmation after this.
        if (targets.Length == 0) { status.Text = "정확히 일치하는 실행 프로세스가 없습니다. 공식 제거기를 다시 실행합니다."; Uninstall(); return; }
        var ok = MessageBox.Show($"앱: {selected.Name}\n일치하는 프로세스 {targets.Length}개를 강제 종료할까요?\n저장하지 않은 작업이 유실될 수 있습니다. 그다음 공식 제거기를 다시 실행합니다.", "강제 중지 별도 승인", MessageBoxButtons.YesNo, MessageBoxIcon.Error);
        if (ok != DialogResult.Yes) return;
        // Skips this tool's own process and kills only each matching process, not its child
        // processes. Failures are ignored, and each process handle is disposed.
        int stopped = 0; foreach (var p in targets) { try { if (p.Id != Environment.ProcessId) { p.Kill(false); stopped++; } } catch { } finally { p.Dispose(); } }
        status.Text = $"강제 중지 {stopped}개. 앱 설치 파일은 직접 삭제하지 않습니다."; Uninstall();
    }
    private void Repair()
    {
        var selected = Selected();
        if (selected is null) { status.Text = "복구할 프로그램을 먼저 선택하세요."; return; }
        // Only shows guidance text. Nothing is changed on the system.
        MessageBox.Show($"'{selected.Name}'의 제거가 실패했나요?\n1. 실행 중인 해당 프로그램을 정상 종료합니다.\n2. PC를 재시작하고 제거를 다시 시도합니다.\n3. Microsoft의 Program Install and Uninstall 문제 해결 도구를 이용합니다.\n4. 남은 파일은 경로와 게시자를 확인한 후 별도 선택 정리합니다.\n\n공유 DLL, Windows 필수 서비스, 레지스트리를 일괄 삭제하지 않습니다.", "강제 삭제 대신 안전 복구", MessageBoxButtons.OK, MessageBoxIcon.Information);
        status.Text = "삭제 실패 복구 안내 제공 · 자동 강제 삭제는 아직 지원하지 않습니다.";
    }
}
static class Program
{
    /// <summary>
    /// Windows Forms needs a single-threaded apartment on the UI thread.
    /// </summary>
    [STAThread]
    private static void Main() { ApplicationConfiguration.Initialize(); Application.Run(new Dashboard()); }
}
static class ApplicationConfiguration
{
    /// <summary>
    /// Turns on visual styles and GDI+ text rendering defaults; this must run before the first form
    /// is created.
    /// </summary>
    public static void Initialize() { Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); }
}
