/*
 * Covers the settings window built from saved preferences: HTTPS-only address checks, the
 * favorites list and saving the exit page, each result checked by reloading preferences from disk.
 */
namespace EvneTia.Tests;

public class CareSettingsFormTests
{
    static CareSettingsForm Open()
    {
        // A consented settings file is written first so each test starts from the same saved
        // state.
        Ui.Settings("{\"Consented\":true}");
        return Ui.Show(new CareSettingsForm(CarePreferences.Load()));
    }

    [Fact]
    public void OpeningRefusesAnyAddressButHttps()
    {
        Assert.Equal("HTTPS 웹 주소만 열 수 있습니다.", Assert.Throws<InvalidOperationException>(() => CarePreferences.Open("http://care.example")).Message);
        Assert.True(CarePreferences.SafeUrl("https://care.example/page"));
    }

    [Fact]
    public void FavoritesNeedATitleAndAnHttpsAddressAndAreSaved()
    {
        using var form = Open();
        var boxes = Ui.All<TextBox>(form).ToArray();
        var items = Ui.Find<ListBox>(form);
        // The first text box takes the title and the second the address; a blank title or an http
        // address adds nothing to the list or to the saved file.
        void Add(string title, string url) { boxes[0].Text = title; boxes[1].Text = url; Ui.Click(form, "즐겨찾기 추가"); }

        Add("  ", "https://care.example");
        Add("Care", "http://care.example");
        Assert.Empty(items.Items);
        Assert.Empty(CarePreferences.Load().Favorites);

        // The title is trimmed, so " Care " is shown and saved as "Care"; each list row is title,
        // two spaces, then address.
        Add(" Care ", "https://care.example");
        Add("Docs", "https://docs.example");
        Assert.Equal(new[] { "Care  https://care.example", "Docs  https://docs.example" }, items.Items.Cast<string>());
        Assert.Equal(new[] { "Care", "Docs" }, CarePreferences.Load().Favorites.Select(x => x.Title));

        // With no row selected, the remove click leaves both favorites saved.
        Ui.Click(form, "선택 즐겨찾기 제거");
        Assert.Equal(2, CarePreferences.Load().Favorites.Count);
        items.SelectedIndex = 0;
        Ui.Click(form, "선택 즐겨찾기 제거");
        Assert.Equal(new[] { "Docs  https://docs.example" }, items.Items.Cast<string>());
        Assert.Equal("https://docs.example", CarePreferences.Load().Favorites.Single().Url);
    }

    [Fact]
    public void ExitPageSavesOnlyAnHttpsAddress()
    {
        using var form = Open();
        var target = Ui.All<TextBox>(form).Last();
        Ui.Find<CheckBox>(form).Checked = true;

        target.Text = "http://exit.example";
        // Each answered box is recorded as caption|text, with an empty caption here; the http
        // address is refused and OpenPageOnExit stays false, while the trailing space of the next
        // address is trimmed before saving.
        Assert.Equal(new[] { "|HTTPS 주소만 허용됩니다." }, Ui.Click(form, "선택 설정 저장", DialogResult.OK));
        Assert.False(CarePreferences.Load().OpenPageOnExit);

        target.Text = "https://exit.example ";
        Assert.Equal(new[] { "|저장했습니다." }, Ui.Click(form, "선택 설정 저장", DialogResult.OK));
        var saved = CarePreferences.Load();
        Assert.True(saved.OpenPageOnExit);
        Assert.Equal("https://exit.example", saved.ExitUrl);
    }
}
