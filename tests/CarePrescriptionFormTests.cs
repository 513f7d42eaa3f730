/*
 * Checks the prescription window the dashboard opens: on open its one text box shows the machine
 * name, core count and uptime, then each of three buttons replaces that text with its own report,
 * checked by the report's opening words.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace EvneTia.Tests;

public class CarePrescriptionFormTests
{
    [Fact]
    public void EachButtonFillsTheOutputWithItsReport()
    {
        using var d = Ui.Dashboard();
        var form = Ui.Open<CarePrescriptionForm>(d, "처방 · 기기사양");
        var output = Ui.Find<TextBox>(form);

        // Shown on open: this machine's name, core count and time since boot.
        Assert.Contains($"PC 이름: {Environment.MachineName}\r\n", output.Text);
        Assert.Contains($"CPU 논리 코어: {Environment.ProcessorCount}\r\n", output.Text);
        // The shown uptime is converted to minutes and compared with the first field of
        // /proc/uptime; for example 0일 2시간 5분 gives 125 minutes, which passes only while
        // /proc/uptime reads between 7410 and 7590 seconds.
        var up = Regex.Match(output.Text, @"부팅 후 사용시간\(추정\): (\d+)일 (\d+)시간 (\d+)분");
        var minutes = int.Parse(up.Groups[1].Value) * 1440 + int.Parse(up.Groups[2].Value) * 60 + int.Parse(up.Groups[3].Value);
        Assert.InRange(minutes - double.Parse(File.ReadAllText("/proc/uptime").Split(' ')[0], System.Globalization.CultureInfo.InvariantCulture) / 60, -1.5, 1.5);

        // 800 MiB is written one byte per 4096-byte page so the memory is actually in use while
        // the slow-PC report is made; the report is then expected to name this test process, and
        // GC.KeepAlive holds the array until after the click.
        var memory = new byte[800 << 20];
        for (int i = 0; i < memory.Length; i += 4096) memory[i] = 1;
        Ui.Click(form, "느린 PC 진단");
        Assert.StartsWith("PC 속도 저하 진단\r\n\r\n저장공간 확인 불가", output.Text);
        Assert.Contains($"\r\n{Process.GetCurrentProcess().ProcessName}: ", output.Text);
        GC.KeepAlive(memory);

        Ui.Click(form, "인터넷 진단");
        Assert.StartsWith("인터넷 상태 점검\r\n\r\n", output.Text);
        Assert.Contains("링크 속도는 실제 인터넷 속도 측정 결과가 아닙니다", output.Text);

        Ui.Click(form, "기기 사양·상태");
        Assert.StartsWith("컴퓨터 사양 / 기기상태", output.Text);
    }
}
