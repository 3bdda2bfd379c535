/*
 * Fetches a newer encrypted panel at startup. It asks each server in AppAuth.ServerList in turn,
 * and on the first valid reply with a new version it writes the decoded data, then the version,
 * into files/panel. It is async void, so callers cannot await it, and every error is swallowed.
 */
using System.Net.Http;
using System.Text.Json;
using System.IO;
using Android.App;
using Android.Util;
using Android.Webkit;
using TerrariaBotAuth;

namespace TerrariaBotFloating;

/// <summary>启动时拉最新面板:GET /api/v1/panel/latest → 版本比对 → 下载 mini.html.enc → 落 files/panel/</summary>
internal static class PanelUpdater
{
    /// <summary>
    /// One shared client; each request gives up after 10 seconds.
    /// </summary>
    private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

    public static async void Check()   // fire-and-forget
    {
        try
        {
            var dir = Path.Combine(Application.Context.FilesDir.AbsolutePath, "panel");
            Directory.CreateDirectory(dir);
            var verFile = Path.Combine(dir, "version.txt");
            var encFile = Path.Combine(dir, "mini.html.enc");

            // Any failure or invalid reply moves on to the next server in order.
            foreach (var s in AppAuth.ServerList)
            {
                try
                {
                    using var resp = await _http.GetAsync(s + "/api/v1/panel/latest");
                    if (!resp.IsSuccessStatusCode) continue;
                    using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
                    var root = doc.RootElement;
                    if (!root.TryGetProperty("ok", out var ok) || !ok.GetBoolean()) continue;
                    if (!root.TryGetProperty("version", out var vEl) || !root.TryGetProperty("data", out var dataEl)) continue;
                    var ver = vEl.GetString();
                    // A matching version ends the whole check, so no other server is asked.
                    if (File.Exists(verFile) && File.ReadAllText(verFile).Trim() == ver) return; // 已是最新
                    var bytes = Convert.FromBase64String(dataEl.GetString());
                    // Decoded data under 29 bytes is rejected before anything is written.
                    if (bytes.Length < 29) continue;    // 至少 12 IV + 16 tag + 1 密文
                    // Data goes first and the version second. If the write is cut off, the old
                    // version stays, so the next start downloads again.
                    File.WriteAllBytes(encFile, bytes);
                    File.WriteAllText(verFile, ver);
                    Log.Info("TerrariaBotFloating", "面板已热更新 v" + ver);
                    return;
                }
                catch { /* 该服不行,换下一个 */ }
            }
        }
        catch { /* 静默,用缓存/内置 */ }
    }
}
