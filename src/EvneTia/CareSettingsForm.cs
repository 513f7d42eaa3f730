/*
 * Edits the CarePreferences instance passed in. Adding or removing a favorite saves at once and
 * redraws the list. The exit-page options are written only when the save button finds a valid
 * HTTPS address. The Label and Button helpers append controls to one top-down panel in the order
 * they are called.
 */
namespace EvneTia;

internal sealed class CareSettingsForm : Form
{
    private readonly CarePreferences prefs;
    private readonly ListBox items = new() { Width = 440, Height = 160 };
    private readonly TextBox title = new() { Width = 185 }, url = new() { Width = 440 };
    private readonly CheckBox exit = new() { Text = "종료할 때 지정한 웹페이지 열기 (선택)", AutoSize = true, ForeColor = Color.White };
    private readonly TextBox target = new() { Width = 440 };

    public CareSettingsForm(CarePreferences prefs)
    {
        this.prefs = prefs;
        Text = "PC CARE | 개인정보 및 즐겨찾기 설정";
        Size = new Size(720, 630);
        BackColor = Color.FromArgb(8, 26, 48); ForeColor = Color.White;
        var p = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(20), FlowDirection = FlowDirection.TopDown, WrapContents = false };
        Controls.Add(p);
        Label("개인정보: 최초 실행 시 선택 동의를 받습니다. 기본 진단은 계정 없이 로컬에서 동작합니다.", p);
        Label("즐겨찾기", p); p.Controls.Add(items); RefreshList();
        Label("제목", p); p.Controls.Add(title);
        Label("HTTPS 웹페이지 주소", p); p.Controls.Add(url);
        // A blank title or a non-HTTPS address is ignored without a message; the stored title and
        // address are trimmed.
        Button("즐겨찾기 추가", () => { if (title.Text.Trim().Length == 0 || !CarePreferences.SafeUrl(url.Text)) return; prefs.Favorites.Add(new CareLink { Title = title.Text.Trim(), Url = url.Text.Trim() }); prefs.Save(); RefreshList(); }, p);
        // SelectedIndex maps straight onto Favorites because RefreshList adds one row per favorite
        // in list order.
        Button("선택 즐겨찾기 제거", () => { if (items.SelectedIndex < 0) return; prefs.Favorites.RemoveAt(items.SelectedIndex); prefs.Save(); RefreshList(); }, p);
        p.Controls.Add(exit); exit.Checked = prefs.OpenPageOnExit;
        Label("종료 후 열 웹페이지 (HTTPS)", p); p.Controls.Add(target); target.Text = prefs.ExitUrl;
        // An invalid address returns before any field changes, so neither the URL nor the checkbox
        // state is applied.
        Button("선택 설정 저장", () => { if (!CarePreferences.SafeUrl(target.Text)) { MessageBox.Show("HTTPS 주소만 허용됩니다."); return; } prefs.ExitUrl = target.Text.Trim(); prefs.OpenPageOnExit = exit.Checked; prefs.Save(); MessageBox.Show("저장했습니다."); }, p);
        Label("광고·공지 배너는 관리자 서버가 준비된 뒤 연결합니다. 개인 설정과 광고는 분리 관리합니다.", p);
    }
    private void RefreshList() { items.Items.Clear(); foreach (var i in prefs.Favorites) items.Items.Add($"{i.Title}  {i.Url}"); }
    private static Label Label(string s, FlowLayoutPanel p) { var l = new Label { Text = s, AutoSize = true, ForeColor = Color.White, Margin = new Padding(2, 8, 2, 7) }; p.Controls.Add(l); return l; }
    /// <summary>
    /// Exceptions from an action, such as a failing Save, are shown in a message box instead of
    /// escaping the click handler.
    /// </summary>
    private static Button Button(string text, Action action, FlowLayoutPanel p) { var b = new Button { Text = text, Height = 38, Width = 180 }; b.Click += (_, _) => { try { action(); } catch (Exception ex) { MessageBox.Show(ex.Message); } }; p.Controls.Add(b); return b; }
}
