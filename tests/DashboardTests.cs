/*
 * Tests the main dashboard: first-run consent, status figures and the process list, temp cleanup,
 * remote-tool detection, stopping or uninstalling a selected process, Windows pages and the
 * command box. Most checks read the newest history entry; stop and uninstall act on the selected
 * process row, which Select inserts at the top.
 */
using System.Diagnostics;

namespace EvneTia.Tests;

public class DashboardTests
{
    // The latest report, as the history list shows it after its time stamp.
    static string Result(Dashboard d) => Ui.Find<ListBox>(d).Items[0].ToString()!.Substring(10);

    static string Stat(Dashboard d, string title) =>
        Ui.Find<Label>(d, title).Parent!.Controls.Cast<Control>().Single(c => c.Text != title).Text;

    static ListView Rows(Dashboard d) => Ui.Find<ListView>(d);

    static void Select(Dashboard d, string name, int pid)
    {
        // Columns are name, pid and a third value; the inserted, selected row lets a button act on
        // a name and pid such as explorer and 4.
        var item = new ListViewItem(new[] { name, pid.ToString(), "1" });
        Rows(d).Items.Insert(0, item);
        item.Selected = true;
    }

    [Fact]
    public void ConsentYesIsSavedAndNoClosesTheWindow()
    {
        Ui.Settings("{}");
        // Answering Yes to the first-run privacy notice saves Consented; answering No makes the
        // shown dashboard dispose itself and leaves Consented false.
        Assert.Contains(Ui.Answer(DialogResult.Yes, () => new Dashboard().Dispose()), b => b.StartsWith("처음 실행 · 개인정보 안내|"));
        Assert.True(CarePreferences.Load().Consented);

        Ui.Settings("{}");
        Dashboard no = null!;
        Ui.Answer(DialogResult.No, () => no = new Dashboard());
        no.Show();
        Ui.Pump(() => no.IsDisposed);
        Assert.True(no.IsDisposed);
        Assert.False(CarePreferences.Load().Consented);
    }

    [Fact]
    public void StatusShowsFiguresAndTheProcessList()
    {
        using var d = Ui.Dashboard();
        Ui.Click(d, "↻ 지금 진단");
        // On this Linux run CPU and memory read as whole percentages, C: storage as unavailable,
        // and the process list holds 2 to 30 rows including this test process.
        Assert.Matches(@"^\d+%$", Stat(d, "CPU 사용률"));
        Assert.Matches(@"^\d+%$", Stat(d, "메모리 사용률"));
        Assert.Equal("확인 불가", Stat(d, "C: 저장공간"));
        Assert.True(int.Parse(Stat(d, "실행 프로세스")) > 1);
        Assert.InRange(Rows(d).Items.Count, 2, 30);
        Assert.Contains(Rows(d).Items.Cast<ListViewItem>(), x => x.SubItems[1].Text == Process.GetCurrentProcess().Id.ToString());
    }

    [Fact]
    public void TempCleanupDeletesOnlyFilesOlderThanADay()
    {
        var temp = Path.GetTempPath();
        // The temp path must be the test folder so the cleanup and the clearing below touch only
        // files made here.
        Assert.StartsWith("/tmp/evnetia-tests", temp);
        Directory.CreateDirectory(temp);
        foreach (var f in Directory.GetFiles(temp)) File.Delete(f);
        var old = Path.Combine(temp, "old.tmp");
        var fresh = Path.Combine(temp, "fresh.tmp");
        // old.tmp is backdated two days while fresh.tmp keeps the current time.
        File.WriteAllText(old, "old"); File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-2));
        File.WriteAllText(fresh, "fresh");
        using var d = Ui.Dashboard();

        // Answering No reports both files (2개) and deletes none; answering Yes deletes only the
        // file older than a day.
        Ui.Click(d, "▣ 임시파일 확인", DialogResult.No);
        Assert.Contains("2개", Result(d));
        Assert.True(File.Exists(old));

        Ui.Click(d, "▣ 임시파일 확인");
        Assert.StartsWith("사용자 승인 정리: 1개", Result(d));
        Assert.False(File.Exists(old));
        Assert.True(File.Exists(fresh));
    }

    [Fact]
    public void RemoteCheckNamesARunningRemoteTool()
    {
        // A copy of sleep runs under the name anydesk; the remote check should name it both in
        // history and in its message box.
        using var p = Ui.Sleep("anydesk");
        try
        {
            using var d = Ui.Dashboard();
            var boxes = Ui.Click(d, "⚑ 원격접속 검사");
            Assert.Contains("anydesk", Result(d));
            Assert.Contains(boxes, b => b.StartsWith("원격접속 검사|") && b.Contains("anydesk"));
        }
        finally { p.Kill(); }
    }

    [Fact]
    public void StopRefusesProtectedNamesAndClosesTheChosenProcess()
    {
        using var d = Ui.Dashboard();
        Ui.Click(d, "✕ 선택 앱 종료");
        Assert.Equal("종료할 프로그램을 먼저 선택하세요.", Result(d));

        // explorer and the mono process running these tests are refused without a prompt, so the
        // test never stops itself.
        Select(d, "explorer", 4);
        Assert.Empty(Ui.Click(d, "✕ 선택 앱 종료"));
        Assert.Equal("시스템 보호 프로세스는 종료하지 않습니다.", Result(d));
        Select(d, "mono", Process.GetCurrentProcess().Id);
        Assert.Empty(Ui.Click(d, "✕ 선택 앱 종료"));
        Assert.Equal("시스템 보호 프로세스는 종료하지 않습니다.", Result(d));

        using var sleep = Ui.Sleep();
        Select(d, "sleep", sleep.Id);
        // No leaves sleep running past 300 ms; Yes sends a normal close request and it exits
        // within 5 seconds.
        Ui.Click(d, "✕ 선택 앱 종료", DialogResult.No);
        Assert.False(sleep.WaitForExit(300));
        var boxes = Ui.Click(d, "✕ 선택 앱 종료");
        Assert.Contains(boxes, b => b.StartsWith("종료 승인|sleep"));
        Assert.Equal("정상 종료 요청: sleep", Result(d));
        Assert.True(sleep.WaitForExit(5000));
    }

    [Fact]
    public void UninstallRefusesProtectedNamesAndOpensAppsSettings()
    {
        using var d = Ui.Dashboard();
        Select(d, "svchost", 4);
        // The protected svchost launches nothing and shows no box; a normal name shows guidance
        // and then opens the apps settings page.
        Assert.Empty(Ui.Shell(() => Assert.Empty(Ui.Click(d, "앱 제거"))));
        Assert.Equal("시스템 필수 프로그램은 제거 대상으로 처리하지 않습니다.", Result(d));

        Select(d, "sleep", 1234);
        List<string> boxes = new();
        Assert.Equal(new[] { "ms-settings:appsfeatures " }, Ui.Shell(() => boxes = Ui.Click(d, "앱 제거", DialogResult.OK)));
        Assert.Contains(boxes, b => b.StartsWith("프로그램 제거 안내|선택 프로세스: sleep"));
        Assert.Equal("Windows 설정을 열었습니다.", Result(d));
    }

    [Fact]
    public void WindowsPagesOpenFromEachForm()
    {
        using var d = Ui.Dashboard();
        // Each launch is recorded as the target name plus its empty argument list, hence the
        // trailing space.
        Assert.Equal(new[] { "ms-settings:startupapps " }, Ui.Shell(() => Ui.Click(d, "⚙ 시작 프로그램")));
        Assert.Equal("Windows 설정을 열었습니다.", Result(d));
        Assert.Equal(new[] { "services.msc " }, Ui.Shell(() => Ui.Click(d, "서비스 관리")));

        var uninstall = Ui.Open<CareUninstallForm>(d, "프로그램 삭제");
        Assert.Equal(new[] { "ms-settings:appsfeatures " }, Ui.Shell(() => Ui.Click(uninstall, "Windows 앱 설정")));
        var prescription = Ui.Open<CarePrescriptionForm>(d, "처방 · 기기사양");
        Assert.Equal(new[] { "ms-settings:network-status " }, Ui.Shell(() => Ui.Click(prescription, "네트워크 설정")));
    }

    [Fact]
    public void CommandBoxRoutesKeywordsAndAnswersEmptyAndUnknownInput()
    {
        using var d = Ui.Dashboard();
        var input = Ui.Find<TextBox>(d);
        // Empty input is answered in history; a recognized phrase refreshes the diagnosis and
        // clears the box.
        Ui.Click(d, "명령 실행");
        Assert.Equal("명령을 입력하세요.", Result(d));

        input.Text = "느린 원인 알려줘";
        Ui.Click(d, "명령 실행");
        Assert.Contains("갱신했습니다", Result(d));
        Assert.Equal("", input.Text);

        input.Text = "원격 확인";
        Assert.Contains(Ui.Click(d, "명령 실행"), b => b.StartsWith("원격접속 검사|"));

        input.Text = "날씨 알려줘";
        Ui.Click(d, "명령 실행");
        // The newest history text also appears as a label, and it must begin with the
        // unsupported-command notice.
        Assert.StartsWith("지원하지 않는 명령입니다.", Ui.Find<Label>(d, Result(d)).Text);

        // The selected sleep is killed first so stopping it fails; Enter is sent through the
        // protected OnKeyDown to run the command, and the failure shows as an execution error.
        using (var gone = Ui.Sleep()) { Select(d, "sleep", gone.Id); gone.Kill(); gone.WaitForExit(); }
        input.Text = "종료";
        Ui.Answer(DialogResult.Yes, () => typeof(Control).GetMethod("OnKeyDown", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(input, new object[] { new KeyEventArgs(Keys.Enter) }));
        Assert.StartsWith("실행 오류: ", Result(d));

        // Each click with empty input adds an entry, yet 120 more clicks leave exactly 100 in
        // history.
        for (int i = 0; i < 120; i++) Ui.Click(d, "명령 실행");
        Assert.Equal(100, Ui.Find<ListBox>(d).Items.Count);
    }
}
