/*
 * Lets the user pick a folder and one of three modes, then lists files that are at least a minimum
 * size, video files at least that size, or byte-identical duplicates found by SHA-256. The checked
 * ones can then be sent to the Recycle Bin. ScanAsync walks the tree off the UI thread through
 * Files, skipping paths that UnsafePath rejects. It fills both the found list and the ListView
 * rows from the same items. RemoveChecked later reads each row's full path from column index 3 and
 * checks its choices against found. It also re-applies UnsafePath before each deletion.
 */
using System.Drawing;
using System.Security.Cryptography;
using Microsoft.VisualBasic.FileIO;

namespace EvneTia;

internal sealed class CareToolsForm : Form
{
    private readonly ListView results = new()
    {
        CheckBoxes = true,
        View = View.Details,
        FullRowSelect = true,
        Dock = DockStyle.Fill
    };

    private readonly Label summary = new()
    {
        AutoSize = true,
        ForeColor = Color.LightCyan,
        Text = "폴더를 선택하고 검사를 시작하세요."
    };

    /// <summary>
    /// Size threshold in megabytes; ScanAsync turns it into bytes, so the default 500 becomes
    /// 524,288,000.
    /// </summary>
    private readonly NumericUpDown minimum = new()
    {
        Minimum = 1,
        Maximum = 100000,
        Value = 500,
        Width = 82
    };

    private readonly ComboBox mode = new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        Width = 160
    };

    private readonly Button scan = new()
    {
        Text = "검색 시작",
        Width = 110
    };

    private readonly Button remove = new()
    {
        Text = "선택 항목 휴지통 이동",
        Width = 170
    };

    /// <summary>
    /// Last scan's results, in the same order as the ListView rows. Group is empty in the size and
    /// video modes, and "D" plus a running number in duplicate mode.
    /// </summary>
    private readonly List<(string Path, long Length, string Group)> found = new();
    /// <summary>
    /// Starts at the user profile folder and is read by the background scan through its closure.
    /// </summary>
    private string folder = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    public CareToolsForm()
    {
        Text = "PC CARE | 대용량 · 동영상 · 중복파일";
        Size = new Size(1050, 680);
        BackColor = Color.FromArgb(6, 20, 39);
        ForeColor = Color.White;

        var top = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 90,
            Padding = new Padding(12)
        };

        var folderButton = new Button
        {
            Text = "검색 폴더 선택",
            Width = 130
        };

        folderButton.Click += (_, _) =>
        {
            using var dialog = new FolderBrowserDialog
            {
                InitialDirectory = folder
            };

            if (dialog.ShowDialog() == DialogResult.OK)
            {
                folder = dialog.SelectedPath;
                summary.Text = "선택 폴더: " + folder;
            }
        };

        mode.Items.AddRange(new object[] { "대용량 파일", "동영상 파일", "중복파일 (SHA-256)" });
        mode.SelectedIndex = 0;

        top.Controls.Add(folderButton);
        top.Controls.Add(mode);
        top.Controls.Add(new Label { Text = "최소 MB", AutoSize = true, ForeColor = Color.White });
        top.Controls.Add(minimum);
        top.Controls.Add(scan);

        var selectAllButton = new Button { Text = "전체 선택", Width = 100 };
        selectAllButton.Click += (_, _) =>
        {
            foreach (ListViewItem item in results.Items)
            {
                item.Checked = true;
            }
        };

        var clearButton = new Button { Text = "선택 해제", Width = 100 };
        clearButton.Click += (_, _) =>
        {
            foreach (ListViewItem item in results.Items)
            {
                item.Checked = false;
            }
        };

        remove.Click += (_, _) => RemoveChecked();

        top.Controls.Add(selectAllButton);
        top.Controls.Add(clearButton);
        top.Controls.Add(remove);

        // The fill-docked list is added first, so it takes whatever space is left once the top and
        // bottom panels are docked.
        Controls.Add(results);
        Controls.Add(new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 36,
            Padding = new Padding(12)
        });

        // Index 1 is the bottom panel, because it was the second control added; inserting another
        // control before it would shift this index.
        Controls[1].Controls.Add(summary);
        Controls.Add(top);

        results.Columns.Add("파일", 520);
        results.Columns.Add("용량(MB)", 120);
        results.Columns.Add("중복 그룹", 160);
        results.Columns.Add("위치", 700);

        scan.Click += async (_, _) => await ScanAsync();
    }

    /// <summary>
    /// Iterative depth-first walk using an explicit stack, so deep trees cannot exhaust the call
    /// stack.
    /// </summary>
    private static IEnumerable<string> Files(string root)
    {
        var paths = new Stack<string>();
        paths.Push(root);

        while (paths.Count > 0)
        {
            var current = paths.Pop();
            IEnumerable<string> files;
            IEnumerable<string> directories;

            try
            {
                // ToArray forces the listing inside the try, so an unreadable directory is skipped
                // whole instead of throwing later during enumeration.
                files = Directory.EnumerateFiles(current).ToArray();
                directories = Directory.EnumerateDirectories(current).ToArray();
            }
            catch
            {
                continue;
            }

            foreach (var file in files)
            {
                yield return file;
            }

            foreach (var directory in directories)
            {
                try
                {
                    // Reparse points such as junctions and symbolic links are not entered, which
                    // prevents walking in cycles. A directory whose attributes cannot be read is
                    // skipped.
                    if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) == 0)
                    {
                        paths.Push(directory);
                    }
                }
                catch
                {
                }
            }
        }
    }

    private static bool UnsafePath(string path)
    {
        var windowsFolder = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var programs = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

        // The separator is appended so that a sibling such as "C:\WindowsApps" does not match
        // "C:\Windows". The length checks stop an empty special-folder path from turning the
        // prefix into a bare separator.
        return windowsFolder.Length > 0 && path.StartsWith(windowsFolder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
               programs.Length > 0 && path.StartsWith(programs + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    private async Task ScanAsync()
    {
        scan.Enabled = false;
        remove.Enabled = false;
        results.Items.Clear();
        found.Clear();

        // The control values are read on the UI thread before Task.Run, because the background
        // work must not touch controls.
        var selected = mode.SelectedIndex;
        var threshold = (long)minimum.Value * 1024 * 1024;
        summary.Text = "검색 중... 큰 폴더는 시간이 걸립니다.";

        try
        {
            var allowedVideos = new[] { ".mp4", ".mkv", ".avi", ".mov", ".wmv", ".webm", ".m4v" };

            var items = await Task.Run(() =>
            {
                var collected = new List<(string Path, long Length, string Group)>();

                foreach (var path in Files(folder))
                {
                    try
                    {
                        if (UnsafePath(path))
                        {
                            continue;
                        }

                        var info = new FileInfo(path);
                        if (!info.Exists)
                        {
                            continue;
                        }

                        // Mode 2 keeps every file regardless of size, because duplicates are
                        // filtered by length and hash below.
                        var match =
                            (selected == 0 && info.Length >= threshold) ||
                            (selected == 1 && allowedVideos.Contains(info.Extension, StringComparer.OrdinalIgnoreCase) && info.Length >= threshold) ||
                            selected == 2;

                        if (match)
                        {
                            collected.Add((path, info.Length, ""));
                        }
                    }
                    catch
                    {
                    }
                }

                if (selected != 2)
                {
                    // Largest files come first, and the list is capped at 5000 rows.
                    return collected.OrderByDescending(x => x.Length).Take(5000).ToList();
                }

                var result = new List<(string Path, long Length, string Group)>();
                var group = 0;

                // Only sizes shared by at least two files are hashed, since files of different
                // lengths cannot be identical. A single 3 MB file is therefore never read.
                foreach (var sameSize in collected.GroupBy(x => x.Length).Where(x => x.Count() > 1))
                {
                    var groups = new Dictionary<string, List<(string Path, long Length, string Group)>>();

                    foreach (var candidate in sameSize)
                    {
                        try
                        {
                            using var stream = File.Open(candidate.Path, FileMode.Open, FileAccess.Read, FileShare.Read);
                            var hash = Convert.ToHexString(SHA256.HashData(stream));

                            if (!groups.ContainsKey(hash))
                            {
                                groups[hash] = new List<(string, long, string)>();
                            }

                            // A file that cannot be opened or hashed is silently left out of its
                            // size group.
                            groups[hash].Add(candidate);
                        }
                        catch
                        {
                        }
                    }

                    foreach (var duplicateGroup in groups.Values.Where(x => x.Count > 1))
                    {
                        // Group numbers keep counting across all size groups, so every hash group
                        // gets its own label.
                        group++;
                        result.AddRange(duplicateGroup.Select(x => (x.Path, x.Length, "D" + group)));
                    }
                }

                // Sorting is by label text, so "D10" comes before "D2". Members of one group stay
                // adjacent either way.
                return result.OrderBy(x => x.Group).Take(5000).ToList();
            });

            found.AddRange(items);

            foreach (var item in found)
            {
                var viewItem = new ListViewItem(new[]
                {
                    Path.GetFileName(item.Path),
                    (item.Length / 1048576.0).ToString("F1"),
                    item.Group,
                    item.Path
                });

                results.Items.Add(viewItem);
            }

            summary.Text = $"검색 결과 {found.Count}개 · 선택 전에는 삭제하지 않습니다. 중복파일은 동일 해시끼리 묶었습니다.";
        }
        catch (Exception error)
        {
            summary.Text = "검사 오류: " + error.Message;
        }
        finally
        {
            // Runs on success and on error alike, so the buttons never stay disabled after a
            // failed scan.
            scan.Enabled = true;
            remove.Enabled = true;
        }
    }

    private void RemoveChecked()
    {
        // Column 3 holds the full path. Distinct keeps a path that differs only by letter case
        // from being deleted twice.
        var picks = results.CheckedItems
            .Cast<ListViewItem>()
            .Select(x => x.SubItems[3].Text)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        if (picks.Length == 0)
        {
            MessageBox.Show("파일을 먼저 선택하세요.");
            return;
        }

        // Only duplicate mode produces non-empty groups, so this check is skipped in the other
        // modes.
        if (found.Any(x => x.Group.Length > 0))
        {
            foreach (var group in found.Where(x => picks.Contains(x.Path, StringComparer.OrdinalIgnoreCase)).GroupBy(x => x.Group))
            {
                var total = found.Count(x => x.Group == group.Key);
                // Refuses when every member of a group is checked. For example, with group D3
                // holding three files, checking all three is rejected but checking two is allowed.
                if (group.Count() >= total)
                {
                    MessageBox.Show("중복 그룹에서 원본 1개 이상은 남겨야 합니다. 선택을 줄이세요.");
                    return;
                }
            }
        }

        // Sums the lengths recorded at scan time. Dividing by 1073741824 gives gibibytes, so
        // 1,610,612,736 bytes shows as 1.50.
        var size = found.Where(x => picks.Contains(x.Path, StringComparer.OrdinalIgnoreCase)).Sum(x => x.Length);
        var confirmation = MessageBox.Show(
            $"{picks.Length}개 파일, {size / 1073741824.0:F2}GB를 휴지통으로 이동합니다.\n현재 사용하는 파일이나 시스템 폴더는 제외합니다. 계속할까요?",
            "삭제 최종 확인",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning);

        if (confirmation != DialogResult.Yes)
        {
            return;
        }

        var ok = 0;

        foreach (var path in picks)
        {
            try
            {
                // Unsafe or already missing paths are skipped without counting. Only successful
                // Recycle Bin moves increase ok.
                if (!UnsafePath(path) && File.Exists(path))
                {
                    FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                    ok++;
                }
            }
            catch
            {
            }
        }

        summary.Text = $"휴지통 이동 {ok}/{picks.Length}개. 실패하거나 사용 중인 파일은 남겨두었습니다.";

        // The rows are copied with ToArray so they can be removed while looping. A row disappears
        // only if its file no longer exists.
        foreach (ListViewItem item in results.Items.Cast<ListViewItem>().ToArray())
        {
            if (!File.Exists(item.SubItems[3].Text))
            {
                results.Items.Remove(item);
            }
        }
    }
}
