/*
 * Hosts a full-screen WebView that loads the panel from the device's own loopback address on port
 * 3001. OnCreate configures the view and registers a nested bridge object, and that bridge reaches
 * back into the activity's _web field to move the soft keyboard or finish the screen. OnDestroy
 * tears the view down, so _web is live only between these two callbacks.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Views.InputMethods;
using Android.Webkit;
using Java.Interop;

namespace TerrariaBotFloating
{
    // 全屏展示野火面板(http://127.0.0.1:3001/)
    [Activity(Label = "Terraria Bot 面板")]
    public class WebPanelActivity : Activity
    {
        /// <summary>
        /// Assigned in OnCreate and read by the bridge, so every use outside OnCreate null-checks
        /// it.
        /// </summary>
        WebView _web;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            _web = new WebView(this);
            var s = _web.Settings;
            s.JavaScriptEnabled = true;
            s.DomStorageEnabled = true;
            s.MediaPlaybackRequiresUserGesture = false;
            s.SetSupportZoom(false);
            s.TextZoom = 100;                            // 别让系统缩放把布局搞乱
            s.CacheMode = CacheModes.NoCache;            // 避免 WebView 内存缓存撑爆
            _web.SetBackgroundColor(Android.Graphics.Color.Rgb(12, 14, 19));

            // Registered before LoadUrl so the page's scripts can already call AndroidBridge on
            // first load.
            _web.AddJavascriptInterface(new PanelBridge(this), "AndroidBridge");
            // A plain WebViewClient keeps link navigation inside this view instead of handing URLs
            // to another app.
            _web.SetWebViewClient(new WebViewClient());
            SetContentView(_web);
            _web.LoadUrl("http://127.0.0.1:3001/");
        }

        public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
        {
            if (keyCode == Keycode.Back && e.Action == KeyEventActions.Down)
            {
                // Page history is used up first; only when nothing is left to go back to does the
                // screen close.
                if (_web != null && _web.CanGoBack()) { _web.GoBack(); return true; }
                Finish(); return true;
            }
            return base.OnKeyDown(keyCode, e);
        }

        protected override void OnDestroy()
        {
            // Errors from Destroy are swallowed so base.OnDestroy still runs.
            try { _web?.Destroy(); } catch { }
            base.OnDestroy();
        }

        class PanelBridge : Java.Lang.Object
        {
            readonly WebPanelActivity _act;
            public PanelBridge(WebPanelActivity act) { _act = act; }

            // JS 调这些弹出/收起键盘
            [Android.Webkit.JavascriptInterface]
            [Export("showInput")]
            public void ShowInput()
            {
                // Bridge calls arrive on a background thread, and the WebView only takes focus on
                // the UI thread.
                _act.RunOnUiThread(() =>
                {
                    try
                    {
                        // Focus moves to the WebView first so the keyboard has a view to attach its
                        // input to.
                        _act._web?.RequestFocus();
                        var imm = (InputMethodManager)_act.GetSystemService(InputMethodService)!;
                        imm?.ShowSoftInput(_act._web!, ShowFlags.Forced);
                    }
                    catch { }
                });
            }

            [Android.Webkit.JavascriptInterface]
            [Export("hideInput")]
            public void HideInput()
            {
                try
                {
                    var imm = (InputMethodManager)_act.GetSystemService(InputMethodService)!;
                    // Hiding goes through the WebView's window token, so it does not depend on
                    // which view currently holds focus.
                    imm?.HideSoftInputFromWindow(_act._web?.WindowToken, HideSoftInputFlags.None);
                }
                catch { }
            }

            [Android.Webkit.JavascriptInterface]
            [Export("hide")]
            public void Hide() { _act.Finish(); }

            // WebView 模式下迷你/展开切换没有浮窗去缩放,保留接口不报错就行(HTML 的 onclick 可能调它们)
            [Android.Webkit.JavascriptInterface]
            [Export("setMini")]
            public void SetMini() { }

            [Android.Webkit.JavascriptInterface]
            [Export("setFull")]
            public void SetFull() { }
        }
    }
}
