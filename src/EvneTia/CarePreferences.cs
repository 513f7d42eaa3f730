/*
 * Holds consent, exit-page and favorite-link settings as JSON under the local application data
 * folder; callers Load once, change the instance and call Save, and SafeUrl accepts only absolute
 * HTTPS addresses.
 */
using System.Diagnostics;
using System.Text.Json;

namespace EvneTia;

internal sealed class CarePreferences
{
    public bool Consented { get; set; }
    public bool OpenPageOnExit { get; set; }
    public string ExitUrl { get; set; } = "https://care.example";
    public List<CareLink> Favorites { get; set; } = new();
    public static string Location => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZENRITOR", "PCCare", "settings.json");
    /// <summary>
    /// A missing file, unreadable JSON or a literal null all fall back to default settings instead
    /// of throwing.
    /// </summary>
    public static CarePreferences Load() { try { return JsonSerializer.Deserialize<CarePreferences>(File.ReadAllText(Location)) ?? new(); } catch { return new(); } }
    public void Save() { Directory.CreateDirectory(Path.GetDirectoryName(Location)!); File.WriteAllText(Location, JsonSerializer.Serialize(this)); }
    public static bool SafeUrl(string url) => Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps;
    /// <summary>
    /// The address is checked before launch, so a non-HTTPS string throws and never reaches the
    /// shell.
    /// </summary>
    public static void Open(string url) { if (!SafeUrl(url)) throw new InvalidOperationException("HTTPS 웹 주소만 열 수 있습니다."); Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
}

internal sealed class CareLink { public string Title { get; set; } = ""; public string Url { get; set; } = ""; }
