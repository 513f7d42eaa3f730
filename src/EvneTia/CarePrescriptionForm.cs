/*
 * Shows local diagnostics in one read-only text box, and the form opens on the specs report. Each
 * button replaces that text with one report: memory-heavy processes and C: free space, active
 * network links, or machine specs and drives. Errors from any button action are shown in the same
 * text box.
 */
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;

namespace EvneTia;

internal sealed class CarePrescriptionForm : Form
{
    private readonly TextBox output = new()
    {
        Multiline = true,
        ReadOnly = true,
        ScrollBars = ScrollBars.Vertical,
        Dock = DockStyle.Fill,
        BackColor = Color.FromArgb(12, 39, 67),
        ForeColor = Color.White,
        Font = new Font("Consolas", 11)
    };

    public CarePrescriptionForm()
    {
        Text = "PC CARE | 처방 · 컴퓨터 사양";
        Size = new Size(900, 640);
        BackColor = Color.FromArgb(7, 22, 44);
        var row = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 66, Padding = new Padding(10) };
        // The fill-docked text box is added before the top-docked button row, so the row takes the
        // top strip and the text box fills what remains.
        Controls.Add(output);
        Controls.Add(row);
        Add(row, "느린 PC 진단", Slow);
        Add(row, "인터넷 진단", Internet);
        Add(row, "기기 사양·상태", Hardware);
        // Uses the form's own Open, which has no HTTPS check, so the ms-settings URI can launch
        // the Windows network settings page.
        Add(row, "네트워크 설정", () => Open("ms-settings:network-status"));
        Hardware();
    }

    private void Add(Control c, string title, Action fn) { var b = new Button { Text = title, Width = 164, Height = 39 }; b.Click += (_, _) => { try { fn(); } catch (Exception ex) { output.Text = ex.Message; } }; c.Controls.Add(b); }
    private void Open(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    private void Slow()
    {
        var disk = DriveInfo.GetDrives().FirstOrDefault(x => x.IsReady && x.Name.StartsWith("C", StringComparison.OrdinalIgnoreCase));
        // A process whose name or memory cannot be read becomes an empty entry with 0 bytes, so it
        // sorts below every readable one when the eight largest working sets are taken.
        var top = Process.GetProcesses().Select(x => { try { return (x.ProcessName, x.WorkingSet64); } catch { return ("", 0L); } }).OrderByDescending(x => x.Item2).Take(8);
        // Byte counts are divided by 2^30 for GB and 2^20 for MB; for example, 53,687,091,200 free
        // bytes prints as 50.0GB.
        output.Text = "PC 속도 저하 진단\r\n\r\n" + (disk == null ? "저장공간 확인 불가" : $"C: 여유 공간 {disk.AvailableFreeSpace / 1073741824.0:F1}GB / {disk.TotalSize / 1073741824.0:F1}GB") + "\r\n\r\n메모리 사용 상위 프로세스:\r\n" + string.Join("\r\n", top.Select(x => $"{x.Item1}: {x.Item2 / 1048576.0:F0} MB")) + "\r\n\r\n권장: 상위 프로세스 확인 → 사용 중이 아닌 앱 정상 종료 → 시작프로그램 확인. 메모리 사용만으로 악성코드로 판정하지 않습니다.";
    }
    private void Internet()
    {
        var net = NetworkInterface.GetAllNetworkInterfaces().Where(x => x.OperationalStatus == OperationalStatus.Up && !x.Description.Contains("Loopback", StringComparison.OrdinalIgnoreCase));
        // Speed is in bits per second, so a link reporting 1,000,000,000 shows as 1000 Mbps.
        output.Text = "인터넷 상태 점검\r\n\r\n" + string.Join("\r\n", net.Select(x => $"{x.Name}\r\n  연결속도(링크): {x.Speed / 1_000_000.0:F0} Mbps\r\n  상태: {x.OperationalStatus}")) + "\r\n\r\n※ 링크 속도는 실제 인터넷 속도 측정 결과가 아닙니다. 라우터 재시작, Wi-Fi 신호, VPN·백그라운드 다운로드, DNS 설정을 순서대로 확인하세요. 무단 네트워크 초기화는 하지 않습니다.";
    }
    private void Hardware()
    {
        var os = Environment.OSVersion;
        var disks = DriveInfo.GetDrives().Where(x => x.IsReady).Select(x => $"{x.Name} 총 {x.TotalSize / 1073741824.0:F1}GB / 여유 {x.AvailableFreeSpace / 1073741824.0:F1}GB");
        // This is milliseconds since system start; for example, 90,060,000 ms renders as 1 day, 1
        // hour, 1 minute.
        var up = TimeSpan.FromMilliseconds(Environment.TickCount64);
        output.Text = $"컴퓨터 사양 / 기기상태\r\n\r\nPC 이름: {Environment.MachineName}\r\nOS: {os.VersionString}\r\nCPU 논리 코어: {Environment.ProcessorCount}\r\n시스템 아키텍처: {(Environment.Is64BitOperatingSystem ? "64비트" : "32비트")}\r\n부팅 후 사용시간(추정): {up.Days}일 {up.Hours}시간 {up.Minutes}분\r\n\r\n저장공간:\r\n{string.Join("\r\n", disks)}\r\n\r\n하드웨어 온도·SSD SMART 상태: 아직 센서 연결이 없어 미측정입니다. 센서 라이브러리 연동 전까지 정상 수치처럼 표시하지 않습니다.";
    }
}
