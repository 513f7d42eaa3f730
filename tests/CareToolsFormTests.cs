/*
 * Tests the file-search window: it scans a test folder in a mode picked by combo index (0 large
 * files, 1 videos, 2 duplicates) above a minimum size in MB, then checks the listed rows and
 * moving checked duplicates to the trash, which lands under Ui.Home because the tests point
 * XDG_DATA_HOME there.
 */
namespace EvneTia.Tests;

public class CareToolsFormTests
{
    static readonly string Folder = Path.Combine(Ui.Home, "scan");

    // Opens the file tools as the dashboard does and scans the test folder in the given mode.
    static CareToolsForm Scan(Dashboard d, int mode, int minimumMb = 1)
    {
        var form = Ui.Open<CareToolsForm>(d, "도구 · 파일 찾기");
        // The private folder field is set by reflection so the scan reads only the test folder.
        typeof(CareToolsForm).GetField("folder", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.SetValue(form, Folder);
        Ui.Find<ComboBox>(form).SelectedIndex = mode;
        Ui.Find<NumericUpDown>(form).Value = minimumMb;
        var scan = Ui.Find<Button>(form, "검색 시작");
        scan.PerformClick();
        // The scan button stays disabled while the scan runs, so pumping messages until it is
        // enabled again waits for the results.
        Ui.Pump(() => scan.Enabled);
        return form;
    }

    static void Write(string name, int mb, byte fill = 0)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Folder, name))!);
        // Writes mb MiB plus one byte so each file is just over its size, e.g. mb=2 gives 2097153
        // bytes and mb=0 a one-byte file; equal size and fill byte make two files duplicates.
        File.WriteAllBytes(Path.Combine(Folder, name), Enumerable.Repeat(fill, mb * 1048576 + 1).ToArray());
    }

    /// <summary>
    /// Each row is read as its name plus its third column, which in duplicate scans holds the group
    /// label such as D1.
    /// </summary>
    static string[] Listed(CareToolsForm form) => Ui.Find<ListView>(form).Items.Cast<ListViewItem>().Select(x => x.Text + " " + x.SubItems[2].Text).ToArray();

    static void Reset()
    {
        if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
        Directory.CreateDirectory(Folder);
    }

    [Fact]
    public void LargeAndVideoScansListOnlyFilesOverTheMinimum()
    {
        Reset();
        Write("big.bin", 3); Write("small.bin", 0); Write("sub/movie.mp4", 2); Write("clip.MKV", 1); Write("tiny.mp4", 0);
        using var d = Ui.Dashboard();
        // A 2 MB minimum keeps big.bin (3 MiB+1) and movie.mp4 (2 MiB+1) and drops clip.MKV; with
        // a 1 MB minimum the video scan also matches the upper-case .MKV, while one-byte tiny.mp4
        // stays under it.
        Assert.Equal(new[] { "big.bin ", "movie.mp4 " }, Listed(Scan(d, 0, 2)));
        Assert.Equal(new[] { "movie.mp4 ", "clip.MKV " }, Listed(Scan(d, 1)));
    }

    [Fact]
    public void MovingCheckedFilesToTheTrashKeepsOneOfEachDuplicateGroup()
    {
        Reset();
        // a.bin and sub/b.bin are one byte of 1 each, a duplicate group; c.bin's content differs,
        // so it is not listed.
        Write("a.bin", 0, 1); Write("sub/b.bin", 0, 1); Write("c.bin", 0, 2);
        using var d = Ui.Dashboard();
        var form = Scan(d, 2);
        Assert.Equal(new[] { "a.bin D1", "b.bin D1" }, Listed(form).OrderBy(x => x));

        Assert.Contains(Ui.Click(form, "선택 항목 휴지통 이동"), b => b.EndsWith("파일을 먼저 선택하세요."));
        Ui.Click(form, "전체 선택");
        // Checking every member of a group is refused so one original remains, and both files stay
        // on disk.
        Assert.Contains(Ui.Click(form, "선택 항목 휴지통 이동"), b => b.Contains("원본 1개 이상은 남겨야 합니다"));
        Assert.True(File.Exists(Path.Combine(Folder, "a.bin")) && File.Exists(Path.Combine(Folder, "sub", "b.bin")));

        Ui.Click(form, "선택 해제");
        var rows = Ui.Find<ListView>(form).Items.Cast<ListViewItem>();
        Assert.DoesNotContain(rows, x => x.Checked);
        rows.Single(x => x.Text == "b.bin").Checked = true;
        // Answering No at the confirmation leaves the file; the next click answers Yes, moving
        // b.bin to the trash with a .trashinfo that records its original path.
        Ui.Click(form, "선택 항목 휴지통 이동", DialogResult.No);
        Assert.True(File.Exists(Path.Combine(Folder, "sub", "b.bin")));
        Assert.Contains(Ui.Click(form, "선택 항목 휴지통 이동"), b => b.StartsWith("삭제 최종 확인|1개 파일"));

        Assert.False(File.Exists(Path.Combine(Folder, "sub", "b.bin")));
        Assert.True(File.Exists(Path.Combine(Ui.Home, "Trash", "files", "b.bin")));
        Assert.Contains("Path=" + Path.Combine(Folder, "sub", "b.bin"), File.ReadAllText(Path.Combine(Ui.Home, "Trash", "info", "b.bin.trashinfo")));
        Assert.Equal(new[] { "a.bin D1" }, Listed(form));
        Assert.StartsWith("휴지통 이동 1/1개", Ui.Status(form));
    }
}
