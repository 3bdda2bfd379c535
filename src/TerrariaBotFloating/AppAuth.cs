/*
 * Licence check and notices against the licence/panel servers named by the auth_servers setting
 * (a string-array resource). Each server is asked in turn and the first that answers decides;
 * only a server's yes sets TileTable.Unlocked. The key is bound to the device's Android ID.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Android.Content;
using Android.Provider;

namespace TerrariaBotAuth;

internal static class AppAuth
{
    private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>授权/面板服务器根地址，来自资源 auth_servers。</summary>
    public static string[] ServerList =>
        Android.App.Application.Context.Resources!.GetStringArray(TerrariaBotFloating.Resource.Array.auth_servers);

    /// <summary>POST /api/v1/activate {code, device}：返回 (是否通过, 到期时间或服务器的拒绝理由)。</summary>
    public static (bool ok, string msg) Activate(Context ctx, string code)
    {
        string device = Settings.Secure.GetString(ctx.ContentResolver, Settings.Secure.AndroidId) ?? "";
        string body = JsonSerializer.Serialize(new { code, device });
        foreach (var s in ServerList)
        {
            try
            {
                using var resp = _http.PostAsync(s + "/api/v1/activate", new StringContent(body, Encoding.UTF8, "application/json")).Result;
                using var doc = JsonDocument.Parse(resp.Content.ReadAsStringAsync().Result);
                var root = doc.RootElement;
                if (root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
                {
                    TerrariaBot.TileTable.Unlocked = true;
                    return (true, root.TryGetProperty("expiry", out var e) ? e.ToString() : "");
                }
                return (false, root.TryGetProperty("msg", out var m) ? m.ToString() : "激活失败");
            }
            catch { /* 该服无应答，换下一个 */ }
        }
        return (false, "网络错误，无法连接授权服务器");
    }

    /// <summary>GET /api/v1/notices → {text}：第一个应答的服务器的公告，都不应答时为空。</summary>
    public static string FetchNotices()
    {
        foreach (var s in ServerList)
        {
            try
            {
                using var resp = _http.GetAsync(s + "/api/v1/notices").Result;
                if (!resp.IsSuccessStatusCode) continue;
                using var doc = JsonDocument.Parse(resp.Content.ReadAsStringAsync().Result);
                return doc.RootElement.TryGetProperty("text", out var t) ? t.ToString() : "";
            }
            catch { /* 换下一个 */ }
        }
        return "";
    }
}
