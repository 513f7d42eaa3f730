/*
 * Builds the main dashboard window in the constructor: a sidebar, a banner, four live stat tiles,
 * an action button row, a process list, a typed command box and a history log. A five-second timer
 * and most actions call RefreshAll, which samples CPU from GetSystemTimes deltas, memory from
 * GlobalMemoryStatusEx and space on the C: drive. It then rebuilds the list of the 30 processes
 * with the largest working sets and keeps the selected PID selected. Temp-file cleanup,
 * remote-tool scanning and stopping or uninstalling the selected process each report through
 * Report, and Execute maps typed text onto these same actions.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace EvneTia;

sealed class Dashboard : Form
{
    /// <summary>
    /// Field order and widths must match the native structure, two 32-bit fields then seven 64-bit
    /// ones, and size must hold the marshalled struct size before the call, as RefreshAll sets it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    struct MEMORYSTATUSEX
    {
        public uint size, load;
        public ulong total, available, pageTotal, pageAvailable, virtualTotal, virtualAvailable, extended;
    }
    [DllImport("kernel32.dll")] static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX mem);
    [StructLayout(LayoutKind.Sequential)]
    struct FILETIME { public uint low, high; public ulong Value => ((ulong)high << 32) | low; }
    /// <summary>
    /// Kernel time returned by this call includes idle time, which is why Cpu subtracts the idle
    /// delta from the kernel-plus-user delta.
    /// </summary>
    [DllImport("kernel32.dll")] static extern bool GetSystemTimes(out FILETIME idle, out FILETIME kernel, out FILETIME user);
    /// <summary>
    /// Totals from the previous sample; Cpu needs two samples, so cpuReady stays false until the
    /// first call has stored them.
    /// </summary>
    ulong lastIdle, lastKernel, lastUser;
    bool cpuReady;
    /// <summary>
    /// Loaded once and passed by reference to every settings form, so changes made there are seen
    /// by the FormClosing handler.
    /// </summary>
    readonly CarePreferences prefs = CarePreferences.Load();

    readonly Color bg = Color.FromArgb(6, 20, 39), panel = Color.FromArgb(13, 39, 70), accent = Color.FromArgb(75, 219, 243), muted = Color.FromArgb(160, 196, 224);
    readonly Label cpu = new(), memory = new(), disk = new(), processes = new(), result = new();
    readonly ListView list = new() { View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
    readonly TextBox input = new() { PlaceholderText = "예: 느린 원인 알려줘 / 임시파일 검사 / 원격제어 확인" };
    readonly ListBox history = new();
    /// <summary>
    /// Refilled from scratch by each ScanTemp call and read only within that call.
    /// </summary>
    readonly List<(string Path, long Size)> tempFiles = new();
    /// <summary>
    /// Compared case-insensitively with ProcessName, which has no .exe suffix, by StopSelected and
    /// UninstallSelected.
    /// </summary>
    readonly string[] protectedNames = { "system", "idle", "services", "lsass", "csrss", "wininit", "smss", "registry", "svchost", "dwm", "explorer" };

    public Dashboard()
    {
        Text = "EVNETIA | AI PC 관리";
        MinimumSize = new Size(950, 680);
        Size = new Size(1170, 820);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = bg;
        ForeColor = Color.White;
        Font = new Font("Malgun Gothic", 10);

        var sidebar = new FlowLayoutPanel
        {
            Dock = DockStyle.Left,
            Width = 184,
            BackColor = Color.FromArgb(8, 33, 63),
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Padding = new Padding(9, 18, 7, 8),
            AutoScroll = true
        };
        Controls.Add(sidebar);
        // The home button has an empty action because the dashboard is already the home view.
        AddSideButton("⌂  홈", () => { });
        AddSideButton("◈  AI 진단", () => input.Focus());
        AddSideButton("↻  속도 최적화", RefreshAll);
        AddSideButton("▣  파일 정리", () => new CareToolsForm().Show(this));
        AddSideButton("▦  프로그램 관리", () => new CareUninstallForm().Show(this));
        AddSideButton("⚙  부팅 · 서비스", () => Launch("ms-settings:startupapps"));
        AddSideButton("⌕  처방", () => new CarePrescriptionForm().Show(this));
        AddSideButton("◇  보안 점검", ScanRemote);
        AddSideButton("▥  시스템 정보", () => new CarePrescriptionForm().Show(this));
        AddSideButton("☆  즐겨찾기 · 웹", () => new CareSettingsForm(prefs).ShowDialog(this));
        AddSideButton("⚙  설정", () => new CareSettingsForm(prefs).ShowDialog(this));

        var scrollHost = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        // BringToFront moves the fill panel to the front of the z-order, so it is docked last and
        // takes only the space left beside the sidebar.
        Controls.Add(scrollHost); scrollHost.BringToFront();
        // Docked top with AutoSize, so its height grows with its content and the host panel
        // scrolls instead of squeezing rows.
        var root = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, Padding = new Padding(25), BackColor = bg };
        scrollHost.Controls.Add(root);
        Header(root, "✦  EVNETIA  ·  AI가 지켜주는 내 PC", 23, accent);
        var hero = new Panel { Width = 1080, Height = 139, BackColor = Color.FromArgb(12, 64, 118), Margin = new Padding(0, 8, 0, 16) };
        var title = new Label { Text = "더 빠르고 안전한 PC 라이프", ForeColor = Color.White, Font = new Font("Malgun Gothic", 21, FontStyle.Bold), Location = new Point(22, 16), AutoSize = true };
        hero.Controls.Add(title);
        hero.Controls.Add(new Label { Text = "AI 진단 · 파일 정리 · 부팅 관리 · 앱 제거", ForeColor = muted, Location = new Point(24, 65), AutoSize = true });
        var run = new Button { Text = "지금 PC 최적화하기", Location = new Point(24, 92), Width = 197, Height = 35, BackColor = Color.FromArgb(17, 112, 224), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        run.Click += (_, _) => RefreshAll();
        hero.Controls.Add(run);
        root.Controls.Add(hero);

        var grid = new TableLayoutPanel { Height = 133, Width = 1080, ColumnCount = 4, RowCount = 1, Margin = new Padding(0, 15, 0, 14) };
        // Four equal 25% columns, one per stat tile created below.
        for (int i = 0; i < 4; i++) grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
        grid.Controls.Add(Stat("CPU 사용률", cpu), 0, 0);
        grid.Controls.Add(Stat("메모리 사용률", memory), 1, 0);
        grid.Controls.Add(Stat("C: 저장공간", disk), 2, 0);
        grid.Controls.Add(Stat("실행 프로세스", processes), 3, 0);
        root.Controls.Add(grid);

        var row = new FlowLayoutPanel { Width = 1080, Height = 205, WrapContents = true };
        Btn(row, "↻ 지금 진단", RefreshAll);
        Btn(row, "▣ 임시파일 확인", ScanTemp);
        Btn(row, "⚑ 원격접속 검사", ScanRemote);
        Btn(row, "✕ 선택 앱 종료", StopSelected);
        Btn(row, "⚙ 시작 프로그램", () => Launch("ms-settings:startupapps"));
        Btn(row, "앱 제거", UninstallSelected);
        Btn(row, "서비스 관리", () => Launch("services.msc"));
        Btn(row, "도구 · 파일 찾기", () => new CareToolsForm().Show(this));
        Btn(row, "처방 · 기기사양", () => new CarePrescriptionForm().Show(this));
        Btn(row, "프로그램 삭제", () => new CareUninstallForm().Show(this));
        Btn(row, "즐겨찾기·설정", () => new CareSettingsForm(prefs).ShowDialog(this));
        Btn(row, "웹페이지 열기", () => CarePreferences.Open("https://care-portal.example"));
        root.Controls.Add(row);

        Header(root, "과부하 프로그램 · TOP 30   |   종료 · 제거 · 상세", 16, Color.White);
        list.Width = 1070; list.Height = 245; list.BackColor = panel; list.ForeColor = Color.White; list.BorderStyle = BorderStyle.None; list.Font = new Font("Malgun Gothic", 10);
        list.Columns.Add("프로그램", 510); list.Columns.Add("프로세스 ID", 180); list.Columns.Add("메모리 사용(MB)", 250);
        root.Controls.Add(list);

        Header(root, "AI 스마트 도우미  ·  현재 규칙 기반 명령 처리", 16, Color.White);
        var chatRow = new FlowLayoutPanel { Width = 1080, Height = 54 };
        input.Width = 855; input.Height = 41; input.Font = new Font("Malgun Gothic", 12);
        // Enter runs Execute; SuppressKeyPress keeps the key out of the box, and errors are caught
        // here because this path does not pass through the wrapper in Btn.
        input.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; try { Execute(); } catch (Exception ex) { Report("실행 오류: " + ex.Message); } } };
        chatRow.Controls.Add(input); Btn(chatRow, "명령 실행", Execute);
        root.Controls.Add(chatRow);
        result.Text = "명령 예시: '느린 원인 알려줘' · '임시파일 검사' · '원격접속 검사' · '시작 프로그램 열어줘'";
        // A zero maximum height with a 1060 width makes the auto-sized label wrap long messages
        // instead of widening.
        result.ForeColor = muted; result.AutoSize = true; result.MaximumSize = new Size(1060, 0);
        root.Controls.Add(result);

        // The exit page opens only when the option is on and SafeUrl accepts the stored address;
        // an error goes to Report.
        FormClosing += (_, _) => { if (prefs.OpenPageOnExit && CarePreferences.SafeUrl(prefs.ExitUrl)) { try { CarePreferences.Open(prefs.ExitUrl); } catch (Exception e) { Report("종료 페이지 오류: " + e.Message); } } };

        var adBanner = new Panel { Width = 1070, Height = 75, BackColor = Color.FromArgb(25, 28, 86), Margin = new Padding(0, 13, 0, 8) };
        adBanner.Controls.Add(new Label { Text = "EVNETIA  ·  하단 배너 영역  ·  광고·공지 연동 준비", ForeColor = Color.White, Location = new Point(20, 23), AutoSize = true, Font = new Font("Malgun Gothic", 12, FontStyle.Bold) });
        root.Controls.Add(adBanner);
        Header(root, "진단 및 작업 기록", 16, Color.White);
        history.Width = 1070; history.Height = 125; history.BackColor = panel; history.ForeColor = Color.White; history.BorderStyle = BorderStyle.None;
        root.Controls.Add(history);
        Header(root, "보호 원칙: 관리자 권한 강제 획득·무단 삭제·자동 프로그램 강제 종료 없음", 10, muted);

        // If the notice is declined, Close is queued on Shown so the window closes after it first
        // appears rather than during construction.
        if (!prefs.Consented)
        {
            if (MessageBox.Show("PC CARE 기본 진단은 로컬에서 작동합니다. 현재 버전은 PC 상태 데이터를 외부로 자동 전송하지 않습니다.\n\n선택 기능인 종료 시 웹페이지 열기는 기본적으로 꺼져 있습니다.\n\n기본 개인정보 안내를 확인하고 시작하시겠습니까?", "처음 실행 · 개인정보 안내", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
            { prefs.Consented = true; prefs.Save(); }
            else Shown += (_, _) => Close();
        }

        // The WinForms timer ticks on the UI thread, so RefreshAll can touch controls; the direct
        // call below primes the CPU sample, so the first tile shows the measuring text.
        var timer = new System.Windows.Forms.Timer { Interval = 5000 };
        timer.Tick += (_, _) => RefreshAll(); timer.Start();
        RefreshAll();

        // Local function so it can capture the sidebar panel created above.
        void AddSideButton(string label, Action action)
        {
            var b = new Button { Text = label, Width = 157, Height = 46, BackColor = Color.FromArgb(14, 57, 99), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Margin = new Padding(1, 4, 1, 4), TextAlign = ContentAlignment.MiddleLeft };
            b.Click += (_, _) => action();
            sidebar.Controls.Add(b);
        }
    }

    Control Stat(string label, Label value)
    {
        var p = new Panel { Dock = DockStyle.Fill, BackColor = panel, Margin = new Padding(4), Padding = new Padding(17) };
        var t = new Label { Text = label, Font = new Font("Malgun Gothic", 10), ForeColor = muted, Dock = DockStyle.Top, Height = 30 };
        value.Text = "--"; value.ForeColor = accent; value.Font = new Font("Malgun Gothic", 22, FontStyle.Bold); value.Dock = DockStyle.Fill;
        // The title is added last and so is docked first at the top, leaving the fill-docked value
        // label the remaining space.
        p.Controls.Add(value); p.Controls.Add(t);
        return p;
    }
    /// <summary>
    /// Sizes 15 and above are bold, so the section headings are bold and the size-10 footer is not.
    /// </summary>
    void Header(Control p, string t, int size, Color c) => p.Controls.Add(new Label { Text = t, ForeColor = c, AutoSize = true, Font = new Font("Malgun Gothic", size, size >= 15 ? FontStyle.Bold : FontStyle.Regular), Margin = new Padding(3, 8, 3, 7) });
    void Btn(Control p, string name, Action action)
    {
        // Labels longer than 12 characters get a 203-pixel button, shorter ones 177.
        var b = new Button { Text = name, Width = name.Length > 12 ? 203 : 177, Height = 43, BackColor = Color.FromArgb(24, 86, 139), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Margin = new Padding(4) };
        b.FlatAppearance.BorderColor = Color.FromArgb(45, 143, 202);
        // Any exception from the action is shown through Report instead of escaping the click
        // handler.
        b.Click += (_, _) => { try { action(); } catch (Exception e) { Report("실행 오류: " + e.Message); } };
        p.Controls.Add(b);
    }
    /// <summary>
    /// Newest entries go first; after an insert brings the count to 101, the oldest at index 100 is
    /// dropped, capping the log at 100 lines.
    /// </summary>
    void Report(string x) { result.Text = x; history.Items.Insert(0, DateTime.Now.ToString("HH:mm:ss") + "  " + x); if (history.Items.Count > 100) history.Items.RemoveAt(100); }

    double Cpu()
    {
        // Returns -1 when the call fails, which RefreshAll shows as still measuring.
        if (!GetSystemTimes(out var idle, out var kernel, out var user)) return -1;
        double value = -1;
        if (cpuReady)
        {
            ulong sys = kernel.Value - lastKernel + user.Value - lastUser;
            // For example, kernel delta 800 plus user delta 200 gives sys 1000; with idle delta
            // 600 the busy share is 100 × 400 / 1000 = 40%. A zero sys leaves -1.
            if (sys > 0) value = 100.0 * (sys - (idle.Value - lastIdle)) / sys;
        }
        // Stored on every successful call, including the first, so the next call has a baseline.
        lastIdle = idle.Value; lastKernel = kernel.Value; lastUser = user.Value; cpuReady = true;
        return value;
    }
    void RefreshAll()
    {
        double c = Cpu();
        cpu.Text = c < 0 ? "측정 중" : $"{c:F0}%";
        var mem = new MEMORYSTATUSEX { size = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
        // On failure the previous text stays; on success the raw sample is kept in Tag as well.
        if (GlobalMemoryStatusEx(ref mem) && mem.total > 0)
        {
            memory.Text = $"{mem.load}%";
            memory.Tag = mem;
        }
        // Takes the first ready drive whose name starts with C, case-insensitively.
        var drive = DriveInfo.GetDrives().FirstOrDefault(x => x.IsReady && x.Name.StartsWith("C", StringComparison.OrdinalIgnoreCase));
        // For example, 500 GB total and 125 GB free gives 100 × 375 / 500 = 75%.
        disk.Text = drive == null || drive.TotalSize == 0 ? "확인 불가" : $"{100.0 * (drive.TotalSize - drive.AvailableFreeSpace) / drive.TotalSize:F0}%";
        // The selected PID is read before the list is cleared so the same process can be
        // reselected after the rebuild.
        int selected = list.SelectedItems.Count > 0 && int.TryParse(list.SelectedItems[0].SubItems[1].Text, out var pid) ? pid : -1;
        // Processes whose properties throw become a -1 row and are filtered out, so they are not
        // counted in the total either; working set is converted to MB by dividing by 1048576.
        var rows = Process.GetProcesses().Select(p => { try { return (p.Id, p.ProcessName, p.WorkingSet64 / 1048576.0); } catch { return (-1, "", 0.0); } }).Where(x => x.Item1 > 0).ToArray();
        processes.Text = rows.Length.ToString();
        list.BeginUpdate(); list.Items.Clear();
        // Only the 30 largest working sets are listed, though the count tile shows every readable
        // process.
        foreach (var row in rows.OrderByDescending(x => x.Item3).Take(30))
        {
            var item = new ListViewItem(new[] { row.Item2, row.Item1.ToString(), row.Item3.ToString("F0") });
            list.Items.Add(item); if (row.Item1 == selected) item.Selected = true;
        }
        list.EndUpdate();
    }
    void ScanTemp()
    {
        tempFiles.Clear();
        string path = Path.GetTempPath();
        try
        {
            // Top directory only; if enumeration fails partway, files already collected are still
            // summed and offered for cleanup.
            foreach (string file in Directory.EnumerateFiles(path, "*", SearchOption.TopDirectoryOnly))
            {
                // Files that vanish or cannot be read are skipped silently.
                try { var fi = new FileInfo(file); if (fi.Exists) tempFiles.Add((file, fi.Length)); } catch { }
            }
        }
        catch (Exception e) { Report("임시파일 검사 일부 제한: " + e.Message); }
        long total = tempFiles.Sum(x => x.Size);
        Report($"현재 사용자 임시폴더: {tempFiles.Count}개 / {total / 1048576.0:F1} MB. 삭제하지 않았습니다.");
        // Nothing is deleted without a Yes, and the prompt is not shown when no files were found.
        if (tempFiles.Count > 0 && MessageBox.Show("선택한 사용자 임시폴더의 오래된 일반 파일만 정리하시겠습니까?\n최근 24시간 이내 파일과 사용 중인 파일은 건너뜁니다.\n이 작업은 영구 삭제이므로 신중하게 결정해 주세요.", "임시파일 정리 승인", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
        {
            int deleted = 0; long freed = 0;
            foreach (var item in tempFiles)
            {
                try
                {
                    // Files written within the last 24 hours (UTC) are skipped; failed deletes,
                    // such as files in use, fall to the catch and are not counted.
                    if (File.GetLastWriteTimeUtc(item.Path) > DateTime.UtcNow.AddDays(-1)) continue;
                    File.Delete(item.Path); deleted++; freed += item.Size;
                }
                catch { }
            }
            Report($"사용자 승인 정리: {deleted}개, {freed / 1048576.0:F1} MB. 접근 중 파일은 건너뜀.");
        }
    }
    void ScanRemote()
    {
        // Matching is by case-insensitive substring, so any process name containing one of these
        // fragments counts as a hit.
        string[] known = { "anydesk", "teamviewer", "rustdesk", "vnc", "remoting_host", "screenconnect", "splashtop" };
        // Names that cannot be read become empty strings, which match no fragment.
        var hits = Process.GetProcesses().Select(p => { try { return p.ProcessName; } catch { return ""; } })
            .Where(n => known.Any(k => n.Contains(k, StringComparison.OrdinalIgnoreCase))).Distinct().ToArray();
        string message = hits.Length == 0 ? "알려진 원격제어 실행 프로세스를 찾지 못했습니다. 완전한 악성코드 검사는 아닙니다." : "실행 중 원격제어 후보: " + string.Join(", ", hits) + ". 허가 여부를 확인하세요.";
        Report(message); MessageBox.Show(message, "원격접속 검사");
    }
    void StopSelected()
    {
        if (list.SelectedItems.Count == 0) { Report("종료할 프로그램을 먼저 선택하세요."); return; }
        var item = list.SelectedItems[0];
        string name = item.Text;
        // The PID comes from the second list column, which RefreshAll fills with the process ID.
        int pid = int.Parse(item.SubItems[1].Text);
        // Refuses to stop this application's own process or any name on the protected list.
        if (pid == Environment.ProcessId || protectedNames.Contains(name, StringComparer.OrdinalIgnoreCase)) { Report("시스템 보호 프로세스는 종료하지 않습니다."); return; }
        if (MessageBox.Show(name + " 종료를 요청하시겠습니까? 저장하지 않은 작업이 사라질 수 있습니다.", "종료 승인", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        // GetProcessById throws if the process has already exited; the caller's wrapper turns that
        // into a report.
        using var p = Process.GetProcessById(pid);
        // Only asks the main window to close; a process without a main window gets a false result
        // and keeps running.
        Report(p.CloseMainWindow() ? "정상 종료 요청: " + name : "정상 종료 지원하지 않음: " + name);
    }
    void UninstallSelected()
    {
        if (list.SelectedItems.Count == 0) { Report("삭제할 프로그램을 선택하세요."); return; }
        string name = list.SelectedItems[0].Text;
        if (protectedNames.Contains(name, StringComparer.OrdinalIgnoreCase)) { Report("시스템 필수 프로그램은 제거 대상으로 처리하지 않습니다."); return; }
        // Nothing is removed here; after the notice, the Windows apps settings page is opened for
        // the user to act.
        MessageBox.Show("선택 프로세스: " + name + "\n실행 중 프로세스와 설치 프로그램은 이름이 다를 수 있습니다. Windows의 정식 앱 제거 화면에서 정확한 게시자를 확인한 뒤 제거하세요.\n시스템 앱을 강제로 삭제하지 않습니다.", "프로그램 제거 안내", MessageBoxButtons.OK, MessageBoxIcon.Information);
        Launch("ms-settings:appsfeatures");
    }
    /// <summary>
    /// Shell execution lets both ms-settings: URIs and .msc files open through their registered
    /// handlers.
    /// </summary>
    void Launch(string x) { Process.Start(new ProcessStartInfo(x) { UseShellExecute = true }); Report("Windows 설정을 열었습니다."); }
    void Execute()
    {
        // Text is trimmed and lowercased, then tested against keyword groups in order, and the
        // first match wins; for example '임시파일 삭제' contains '임시', so it runs ScanTemp rather than
        // opening the uninstall form.
        string text = input.Text.Trim().ToLowerInvariant();
        if (text.Length == 0) { Report("명령을 입력하세요."); return; }
        Report("입력: " + text);
        if (text.Contains("임시") || text.Contains("정리")) ScanTemp();
        else if (text.Contains("원격") || text.Contains("보안")) ScanRemote();
        else if (text.Contains("시작")) Launch("ms-settings:startupapps");
        else if (text.Contains("중복") || text.Contains("동영상") || text.Contains("대용량")) new CareToolsForm().Show(this);
        else if (text.Contains("인터넷") || text.Contains("사양") || text.Contains("온도") || text.Contains("처방")) new CarePrescriptionForm().Show(this);
        else if (text.Contains("서비스")) Launch("services.msc");
        else if (text.Contains("제거") || text.Contains("삭제")) new CareUninstallForm().Show(this);
        else if (text.Contains("설치")) Launch("ms-settings:appsfeatures");
        else if (text.Contains("종료")) StopSelected();
        else if (text.Contains("느려") || text.Contains("느린") || text.Contains("메모리") || text.Contains("속도") || text.Contains("cpu") || text.Contains("진단")) { RefreshAll(); Report("현재 CPU·RAM·디스크와 메모리 상위 프로그램을 갱신했습니다. 이는 분석형 AI 모델의 판단이 아닌 기본 진단입니다."); }
        else Report("지원하지 않는 명령입니다. AI 모델 연결 전에는 정해진 안전 명령만 실행합니다.");
        // The box is cleared only after a non-empty command has been handled.
        input.Clear();
    }
}
