/*
 * Runs a foreground service that shows a WebView panel in a system overlay window, then moves and
 * resizes that window. OnStartCommand handles the notification actions: "stop" ends the bots and
 * the service, and "show" creates the window or re-centres it. Touch listeners on a drag strip and
 * a corner grip only store the latest pointer targets. A main-thread handler then commits at most
 * one UpdateViewLayout per tick to the shared layout params _lp. The page calls back through a
 * JavaScript bridge to collapse, expand, hide or take keyboard focus, and a 4-second heartbeat
 * pulls the window back on screen.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Webkit;
using Android.Widget;
using Android.Views;
using Android.Content.PM;
using Android.Util;
using Android.Net;
using Android.Runtime;

namespace TerrariaBotFloating;

/// <summary>
/// Not exported, so only this app's own intents, such as the notification's PendingIntents, can
/// start it; every start returns NotSticky, so the system does not recreate it after killing it.
/// </summary>
[Service(ForegroundServiceType = ForegroundService.TypeSpecialUse, Exported = false)]
public class OverlayService : Service
{
    // ★ 智能悬浮窗：该 Android App 自带完整面板，复用本机 127.0.0.1:3001 后端
    private WebView? _web;
    /// <summary>
    /// Holds the WebView, the grip and the drag strip, in that order; views added later draw and
    /// receive touches above the earlier ones.
    /// </summary>
    private FrameLayout? _container;
    /// <summary>
    /// Null until ShowOverlay runs, so every window method checks it and returns early.
    /// </summary>
    private IWindowManager? _wm;
    /// <summary>
    /// The one mutable set of window params, shared by drag, resize, clamp and mini/full. Every
    /// change is only applied once UpdateViewLayout is called with it.
    /// </summary>
    private WindowManagerLayoutParams? _lp;
    /// <summary>
    /// Set only after AddView succeeds. It stops ShowOverlay from adding a second window and guards
    /// RemoveView.
    /// </summary>
    private bool _visible;
    private const string CHANNEL_ID = "web_overlay";
    private const int NOTIFY_ID = 3001;
    private const float MINI_W_DP = 220f, MINI_H_DP = 36f;   // 迷你条尺寸（dp），SetMini 与越界自钳共用

    // ★ 缩放：右下角拉伸手柄，拖手柄改窗口宽高
    private View? _grip;       // ⤡ 缩放手柄
    private View? _dragHandle;  // ★ 原生容器层拖拽感应区（RawX/RawY 屏幕绝对坐标）
    /// <summary>
    /// 0 means no full size has been recorded yet. SetMini fills it on first collapse,
    /// ResizeWindow and ClampToScreenIfOut update it, and SetFull restores it.
    /// </summary>
    private int _fullW,_fullH; // 最大化尺寸（恢复大小时用）
    private int _baseW,_baseH;   // ★ 初始尺寸

    // ★ 主线程 Handler，定时器合帧
    private Handler? _ui; private float _fx,_fy;
    // ★ 拖拽单帧 coalesce：
    //   touch 回调只存最新指针位置，用定时器合并到下一帧做唯一一次「读-算-写」窗口偏移。
    private float _dragPendingX, _dragPendingY;
    /// <summary>
    /// True while a drag commit is queued, so repeated Move events don't stack extra posts.
    /// </summary>
    private bool _dragTickScheduled = false;
    // ★ 缩放手柄节流：UpdateViewLayout 也按帧节流
    private float _resizePendingW, _resizePendingH;
    /// <summary>
    /// Same role as the drag flag, for the resize commit.
    /// </summary>
    private bool _resizeTickScheduled = false;
    /// <summary>
    /// True while a heartbeat tick is queued, so ShowOverlay after a hide doesn't start a second
    /// chain.
    /// </summary>
    private bool _beatScheduled = false;

    /// <summary>
    /// The backend is started before any window loads the page. The channel must exist before the
    /// notification that names CHANNEL_ID is built.
    /// </summary>
    public override void OnCreate()
    {
        base.OnCreate();
        LocalBackend.Start();          // ★ 本机面板服务端 → 127.0.0.1:3001
        CreateChannel();
        StartForeground(NOTIFY_ID, BuildNotification("Web 面板悬浮窗运行中"));
    }

    private void CreateChannel()
    {
        // Notification channels only exist from API 26; older builders take no channel id.
        if (Build.VERSION.SdkInt < BuildVersionCodes.O) return;
        var nm = (NotificationManager)GetSystemService(NotificationService);
        var ch = new NotificationChannel(CHANNEL_ID, "悬浮窗", NotificationImportance.Low);
        nm.CreateNotificationChannel(ch);
    }

    private Notification BuildNotification(string text)
    {
        // 「显示」= 重拉悬浮窗；「关闭」= 停 bot 并停服务
        var show = PendingIntent.GetService(this, 1, new Intent(this, typeof(OverlayService)).SetAction("show"),
            PendingIntentFlags.Immutable | PendingIntentFlags.UpdateCurrent);
        // Distinct request codes and actions keep the two PendingIntents apart, and UpdateCurrent
        // refreshes an existing one instead of creating a duplicate.
        var kill = PendingIntent.GetService(this, 2, new Intent(this, typeof(OverlayService)).SetAction("stop"),
            PendingIntentFlags.Immutable | PendingIntentFlags.UpdateCurrent);
        Notification.Builder b;
        if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
            b = new Notification.Builder(this, CHANNEL_ID);
        else
            b = new Notification.Builder(this);
        // SetOngoing keeps the notification from being swiped away while the service runs.
        b.SetContentTitle("Terraria Bot 面板").SetContentText(text).SetSmallIcon(17301570)
         .SetOngoing(true).AddAction(0, "显示/移动", show).AddAction(0, "关闭(停 bot)", kill);
        return b.Build();
    }

    public override StartCommandResult OnStartCommand(Intent? intent, StartCommandFlags flags, int startId)
    {
        if (intent?.Action == "stop")
        { LocalBackend.StopAllBots(); StopSelf(); return StartCommandResult.NotSticky; }
        // If the window is hidden, "show" builds it; if it is visible, "show" re-centres it. Any
        // other action, including a null intent, calls ShowOverlay, which returns at once when
        // already visible.
        if (intent?.Action == "show" && !_visible) ShowOverlay();
        else if (intent?.Action == "show") MoveToCenter();           // 已显示则居中
        else ShowOverlay();
        return StartCommandResult.NotSticky;
    }

    private void ShowOverlay()
    {
        if (_visible) return;
        // Adding an overlay-type window needs this permission, so without it the service ends
        // instead of failing later.
        if (!Android.Provider.Settings.CanDrawOverlays(this)) { StopSelf(); return; }
        _wm = GetSystemService(WindowService)!.JavaCast<IWindowManager>();
        var dm = this.Resources.DisplayMetrics;
        int screenW = dm.WidthPixels, screenH = dm.HeightPixels;
        bool landscape = screenW > screenH;
        // The start size is 70% of a screen fraction. For example, a 1080x2340 portrait screen
        // gives W = 1080*0.88*0.7 → 665 and H = 2340*0.80*0.7 → 1310. A 2340x1080 landscape screen
        // gives 1343x642.
        int W = Math.Max(120, (int)(screenW * (landscape ? 0.82f : 0.88f) * 0.7f));
        int H = Math.Max(160, (int)(screenH * (landscape ? 0.85f : 0.80f) * 0.7f));
        _baseW = W; _baseH = H;

        try { _web?.Destroy(); } catch { }   // 上次隐藏时移除的 WebView
        _web = new WebView(this);
        var ws = _web.Settings;
        ws.JavaScriptEnabled = true;
        ws.DomStorageEnabled = true;
        ws.SetSupportZoom(false);       // ★ 禁缩放
        ws.UseWideViewPort = true;       // 页面按 viewport 宽度布局
        ws.TextZoom = 100;               // ★ 防系统「较大字体」放大文字
        ws.CacheMode = CacheModes.NoCache;   // ★ 禁缓存，始终加载最新 HTML
        _web.SetBackgroundColor(Android.Graphics.Color.Rgb(0x0c,0x0e,0x13));   // ★ WebView 默认白底，设深色避免加载前白闪
        // Exposed to the page as window.AndroidBridge. Interface methods run on a WebView
        // background thread, which is why the service methods they call post to the main thread.
        _web.AddJavascriptInterface(new AndroidBridge(this), "AndroidBridge"); // ★ 面板收起/展开 → 迷你条 ⇄ 全面板
        _web.SetWebViewClient(new PanelClient());   // ★ OnPageFinished 注入窗口控制脚本

        _container = new FrameLayout(this);
        _container.AddView(_web, new FrameLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent));
        _container.SetBackgroundColor(Android.Graphics.Color.Rgb(0x0c, 0x0e, 0x13)); // ★ 容器也设深底，避免露白

        // ★ 右下角加 ⤡ 拉伸手柄 —— 在 WebView 之上，覆盖它右下角
        float density = this.Resources!.DisplayMetrics!.Density;
        _grip = new ResizeGrip(this);
        _grip.SetOnTouchListener(new ResizeTouch(this));
        // A 64 dp square pinned bottom-end. It is added after the WebView so it sits over the
        // page's corner and gets those touches first.
        _container.AddView(_grip, new FrameLayout.LayoutParams((int)(64f*density),(int)(64f*density),GravityFlags.End|GravityFlags.Bottom));
        // Top|Start gravity makes X/Y plain offsets from the screen's top-left, which all the
        // clamp maths assumes. NotFocusable leaves key input with the app underneath until
        // ShowInput clears it.
        _lp = new WindowManagerLayoutParams(
            W, H,
            Build.VERSION.SdkInt >= BuildVersionCodes.O ? WindowManagerTypes.ApplicationOverlay : WindowManagerTypes.Phone,
            WindowManagerFlags.NotFocusable, Android.Graphics.Format.Opaque)
        { Gravity = GravityFlags.Top | GravityFlags.Start, X = 0, Y = 0, Title = "Terraria Bot 面板" };

        // ★ 原生容器层拖拽感应区：透明 View 叠在顶部拖拽带上，用 RawX/RawY 屏幕绝对坐标处理拖拽；右侧让给缩放手柄
        _dragHandle = new View(this);
        _dragHandle.SetBackgroundColor(Android.Graphics.Color.Transparent);
        _dragHandle.SetOnTouchListener(new DragHandleTouch(this));
        // The strip spans the top edge minus 110 dp, leaving the right part free, and is at least
        // 40 px wide. At density 2.75 and W 665 it is 665-302 = 363 px wide and 60 px tall. Added
        // last, it lies above both other views.
        _container.AddView(_dragHandle, DragStripParams(W));
        // AddView can throw, for example if the permission is withdrawn; the service then stops,
        // and _visible stays false.
        try { _wm.AddView(_container, _lp); _visible = true; }
        catch (Exception ex) { Android.Util.Log.Error("TerrariaBotFloating", "悬浮窗添加失败: " + ex); StopSelf(); return; }

        // Float copies of the position. SetMini and MoveToCenter clamp from these, and drag and
        // clamp commits keep them in sync.
        _fx = _lp.X; _fy = _lp.Y;
        _ui = new Handler(Looper.MainLooper);

        // The page is served by the local backend started in OnCreate; NoCache makes each load
        // fetch it fresh.
        _web.LoadUrl("http://127.0.0.1:3001/");
        StartBeat();
    }

    // 全尺寸窗口的头部拖拽带：顶边减去右侧 110dp（让给 Grip），至少 40px 宽，22dp 高
    private FrameLayout.LayoutParams DragStripParams(int windowW)
    {
        float density = this.Resources!.DisplayMetrics!.Density;
        return new FrameLayout.LayoutParams(Math.Max(40, windowW - (int)(110f*density)), (int)(22f*density), GravityFlags.Start|GravityFlags.Top);
    }

    // ★ 诊断：写到 app 私有 files/overlay_diag.txt（不依赖 logcat 抓取）
    private void Diag(string m)
    {
        // Each sink has its own try, so a failure in logcat, the file or the page never stops the
        // others or reaches the caller.
        try { Android.Util.Log.Info("TerrariaBotFloating", "[diag] " + m); } catch { }
        try { System.IO.File.AppendAllText(System.IO.Path.Combine(Android.App.Application.Context.FilesDir.AbsolutePath, "overlay_diag.txt"), DateTime.Now.ToString("HH:mm:ss.fff") + " " + m + "\n"); } catch { }
        try {
            // Backslashes are escaped first so the escapes added for quotes are not doubled. Line
            // breaks become spaces so the text fits in one JS string literal.
            string js = m.Replace("\\","\\\\").Replace("\"","\\\"").Replace("\r"," ").Replace("\n"," ");
            // EvaluateJavascript is posted to the WebView's thread. The call only reaches the page
            // if it defines window.__diag.
            _web?.Post(() => { try { _web.EvaluateJavascript("if(window.__diag)window.__diag(\"" + js + "\");", null); } catch { } });
        } catch { }
    }

    // ★ 心跳：4s 一次 Diag 遥测 + 越界自钳
    private void StartBeat()
    {
        if (_beatScheduled) return;   // 已有心跳在排队（隐藏后再显示）→ 不叠第二条
        _beatScheduled = true;
        (_ui ?? (_ui = new Handler(Looper.MainLooper))).PostDelayed(() =>
        {
            _beatScheduled = false;
            // Each tick re-posts itself at the end, and this early return is what ends the chain.
            if (_lp == null) return;
            Diag($"心跳 lp=({_lp.X},{_lp.Y}) {_lp.Width}x{_lp.Height}");
            ClampToScreenIfOut();
            StartBeat();
        }, 4000);
    }

    // ★ 超出屏幕边界才钳制（尺寸变化时也刷新一次）
    private void ClampToScreenIfOut()
    {
        if (_lp == null || _wm == null || _container == null) return;
        try
        {
            var dm = this.Resources!.DisplayMetrics!;
            // ★ 钳制上限至少 120×160，避免屏幕尺寸尚未就绪时得到非法范围
            int maxW = Math.Max(120, dm.WidthPixels), maxH = Math.Max(160, dm.HeightPixels);
            // An oversize window is shrunk to the screen, and the stored full size follows so
            // SetFull never restores the old oversize values.
            if (_lp.Width > maxW || _lp.Height > maxH)
            {
                _lp.Width = Math.Min(_lp.Width, maxW); _lp.Height = Math.Min(_lp.Height, maxH);
                _fullW = _lp.Width; _fullH = _lp.Height;   // 最大化尺寸跟随限制
            }
            int maxX = Math.Max(0, dm.WidthPixels - _lp.Width), maxY = Math.Max(0, dm.HeightPixels - _lp.Height);
            // For example, on a 1080 px wide screen with a 665 px window, maxX is 415, so X = 600
            // is pulled back to 415.
            int x = Math.Clamp(_lp.X, 0, maxX), y = Math.Clamp(_lp.Y, 0, maxY);
            // A size different from the last recorded one also triggers the update, because
            // ResizeWindow never re-sizes the drag strip. The -1 start values make the first beat
            // always run it.
            if (x != _lp.X || y != _lp.Y || _lp.Width != _prevClampW || _lp.Height != _prevClampH)
            {
                _prevClampW = _lp.Width; _prevClampH = _lp.Height;
                _lp.X = x; _lp.Y = y; _fx = x; _fy = y;
                bool mini = _lp.Width == (int)(MINI_W_DP * dm.Density) && _lp.Height == (int)(MINI_H_DP * dm.Density);   // SetMini 的迷你条不动
                if (_grip != null && !mini) _grip.Visibility = ViewStates.Visible; // 兜底恢复 ⤡ 手柄可见
                if (_dragHandle != null && !mini) { _dragHandle.LayoutParameters=DragStripParams(_lp.Width); } // 含 Grip 避让
                try { _wm.UpdateViewLayout(_container, _lp); } catch { }
                Diag($"越界自钳 → @({_lp.X},{_lp.Y}) {_lp.Width}x{_lp.Height}");
            }
        }
        catch { }
    }

    // ★ 居中（重拉悬浮窗时）
    private void MoveToCenter()
    {
        if (_lp == null || _wm == null || _container == null) return;
        var dm = this.Resources!.DisplayMetrics!;
        int maxX = Math.Max(0, dm.WidthPixels - _lp.Width), maxY = Math.Max(0, dm.HeightPixels - _lp.Height);
        // The window is centred across and placed a third of the way down. On 1080x2340 with a
        // 665x1310 window, fx = 415/2 = 207.5 → 208 and fy = 1030/3 → 343.
        _fx = Math.Clamp((dm.WidthPixels - _lp.Width) / 2f, 0, maxX);
        _fy = Math.Clamp((dm.HeightPixels - _lp.Height) / 3f, 0, maxY);
        _lp.X = (int)Math.Round(_fx); _lp.Y = (int)Math.Round(_fy);
        try { _wm.UpdateViewLayout(_container, _lp); } catch { }
    }

    public void HideOverlay()
    {
        // Bridge calls arrive off the main thread, so the removal is posted to it. Only the view
        // is removed; a later "show" sees _visible false and builds a new window.
        Android.App.Application.SynchronizationContext.Post(_ =>
        {
            try { if (_visible && _wm != null) _wm.RemoveView(_container); } catch { }
            _visible = false;
        }, null);
    }

    // ★ 网页收起 → 窗口缩成迷你条小窗，隐藏 ⤡ 手柄，拖拽区覆盖迷你条左侧
    public void SetMini() {
        Android.App.Application.SynchronizationContext.Post(_ => {
            if (_lp == null || _wm == null || _container == null) return;
            // The full size is recorded only on the first collapse; later changes to it come from
            // ResizeWindow and ClampToScreenIfOut.
            if (_fullW <= 0) { _fullW = _lp.Width; _fullH = _lp.Height; }
            float d = this.Resources!.DisplayMetrics!.Density;
            // The bar is 220x36 dp, for example 605x99 px at density 2.75.
            int mw = (int)(MINI_W_DP * d), mh = (int)(MINI_H_DP * d);
            if (mw == _lp.Width && mh == _lp.Height) return;   // 防重复调用时反复摇窗口
            _lp.Width = mw; _lp.Height = mh;
            var dm = this.Resources!.DisplayMetrics!;
            int maxX = Math.Max(0, dm.WidthPixels - _lp.Width), maxY = Math.Max(0, dm.HeightPixels - _lp.Height);
            // The position is re-clamped for the new, smaller size using the float copies, so the
            // bar stays where the panel's top-left was whenever that fits.
            _fx = Math.Clamp(_fx, 0, maxX); _fy = Math.Clamp(_fy, 0, maxY);
            _lp.X = (int)Math.Round(_fx); _lp.Y = (int)Math.Round(_fy);
            try { _wm.UpdateViewLayout(_container, _lp); } catch { }
            if (_grip != null) _grip.Visibility = ViewStates.Gone; // 迷你条不显示缩放手柄
            // On the bar the drag strip covers only the left 52 dp and the full bar height, which
            // leaves the rest of the bar to the page.
            if (_dragHandle != null) { _dragHandle.LayoutParameters=new FrameLayout.LayoutParams((int)(52f*d),mh,GravityFlags.Start|GravityFlags.Top); } // 窄拖拽区
        }, null);
    }

    // ★ 网页展开 → 窗口恢复全尺寸，⤡ 手柄可见
    public void SetFull() {
        Android.App.Application.SynchronizationContext.Post(_ => {
            if (_lp == null || _wm == null || _container == null) return;
            // If the window was never collapsed, _fullW is 0, and only the grip and the strip are
            // restored.
            if (_fullW > 0) {
                if (_lp.Width == _fullW && _lp.Height == _fullH) return;   // 防重复调用时反复摇窗口
                _lp.Width = _fullW; _lp.Height = _fullH;
                try { _wm.UpdateViewLayout(_container, _lp); } catch { }
            }
            if (_grip != null) _grip.Visibility = ViewStates.Visible; // 恢复 ⤡ 手柄
            // The strip width is taken from the current width, through the same DragStripParams as
            // in ShowOverlay.
            if (_dragHandle != null) { _dragHandle.LayoutParameters=DragStripParams(_lp.Width); } // 恢复头部大拖拽区（右侧让给 Grip）
        }, null);
    }

    // ★ WindowManager 级窗口缩放：拖 ⤡ 手柄改 _lp.Width/Height，按帧节流提交
    private void ResizeWindow(float wPx, float hPx) {
        if (_lp == null || _wm == null || _container == null) return;
        // Each Move overwrites the target. The single queued 33 ms tick (about 30 fps) applies
        // whichever target is the latest.
        _resizePendingW = wPx; _resizePendingH = hPx;
        if (_resizeTickScheduled) return;                             // 已有待提交帧 → 只覆盖 pending
        _resizeTickScheduled = true;
        (_ui ?? (_ui = new Handler(Looper.MainLooper))).PostDelayed(() => {
            _resizeTickScheduled = false;
            if (_lp == null || _wm == null || _container == null) return;
            var dm = this.Resources!.DisplayMetrics!;
            float d = dm.Density;
            // Sizes are kept between a dp minimum and the space left to the right and below the
            // window's current X/Y, less 4 px. At density 2.75 with X 208 on a 1080 px screen,
            // width stays within 330..868.
            int minW = (int)(120f * d), minH = (int)(160f * d);
            int maxW = Math.Max(minW, dm.WidthPixels - _lp.X - 4), maxH = Math.Max(minH, dm.HeightPixels - _lp.Y - 4);
            int w = Math.Clamp((int)Math.Round(_resizePendingW), minW, maxW);
            int h = Math.Clamp((int)Math.Round(_resizePendingH), minH, maxH);
            if (w == _lp.Width && h == _lp.Height) return;
            _lp.Width = w; _lp.Height = h; _fullW = w; _fullH = h;   // 展开时恢复到拉伸后的尺寸
            try { _wm.UpdateViewLayout(_container, _lp); } catch { }
        }, 33);
    }

    // ★ 面板缩放比例：只记录 clamp(ratio, 0.50-1.50)
    public void SetScale(float ratio) {
        if (_web == null) return;
        // The ratio is only stored, clamped to [0.5, 1.5], so 2.0 becomes 1.5. Nothing is stored
        // before a WebView exists.
        _scale = Math.Clamp(ratio, 0.50f, 1.50f);
    }
    public float GetScale() { return _scale; }

    // ★ 拖拽单帧 coalesce 节拍：调度一次；间隔内重复 touch MOVE 只覆盖 _dragPending* 不叠加
    private void ScheduleDragCommit() {
        if (_dragTickScheduled) return;                               // 已有待提交帧在排队 → 不叠
        _dragTickScheduled = true;
        (_ui ?? (_ui = new Handler(Looper.MainLooper))).PostDelayed(() => {
            // The flag is cleared before the commit so the next Move can queue a new tick.
            _dragTickScheduled = false;
            CommitDrag();                                             // 这一帧用「最后一次」指针位置提交
        }, 16);                                                       // 16ms ≈ 60fps 合帧
    }

    // ★ 真正提交窗口偏移：按最后一次 RAW 指针算 X/Y、钳制、写回 _lp、UpdateViewLayout。
    private void CommitDrag() {
        if (_lp == null || _wm == null || _container == null) return;   // 窗口已关/未就绪 → 收口
        var dm = this.Resources!.DisplayMetrics!;
        // For example, a 665 px window on a 1080 px screen can go to X 0..415, so a pending X of
        // 500 commits as 415 and -30 as 0.
        float maxX = Math.Max(0, dm.WidthPixels - _lp.Width);
        float maxY = Math.Max(0, dm.HeightPixels - _lp.Height);
        float nx = Math.Clamp(_dragPendingX, 0, maxX);
        float ny = Math.Clamp(_dragPendingY, 0, maxY);
        int ix = (int)Math.Round(nx), iy = (int)Math.Round(ny);
        if (ix == _lp.X && iy == _lp.Y) return;                       // 目标位置与当前一致 → 省一次 UpdateViewLayout
        // The float copies are kept in sync so later SetMini and MoveToCenter clamps start from
        // the dragged spot.
        _lp.X = ix; _lp.Y = iy; _fx = ix; _fy = iy;
        try { _wm.UpdateViewLayout(_container, _lp); }
        catch { }
    }

    public override void OnDestroy()
    {
        // The window is removed only if it is shown. Each teardown step is wrapped so a failure
        // cannot skip StopAllBots or base.OnDestroy.
        try { if (_visible && _wm != null) _wm.RemoveView(_container); } catch { }
        try { _web?.Destroy(); } catch { }
        _visible = false; _lp = null;   // 心跳见 _lp 为空即停
        LocalBackend.StopAllBots();
        base.OnDestroy();
    }

    /// <summary>
    /// Started only, never bound.
    /// </summary>
    public override IBinder? OnBind(Intent? intent) => null;

    private float _scale = 1.0f;   // ★ 当前缩放比例（[0.50,1.50]）
    private int _prevClampW = -1, _prevClampH = -1;                   // ★ ClampToScreenIfOut 上次钳制时的尺寸

    /// <summary>
    /// Clearing NotFocusable lets the overlay take focus so the soft keyboard can type into the
    /// WebView. HideInput sets the flag again; until then the overlay keeps key focus.
    /// </summary>
    public void ShowInput() { Android.App.Application.SynchronizationContext.Post(_ => { try { if (_lp == null || _wm == null || _container == null) return; _lp.Flags &= ~WindowManagerFlags.NotFocusable; _wm.UpdateViewLayout(_container, _lp); _web?.RequestFocus(); (GetSystemService(Android.Content.Context.InputMethodService) as Android.Views.InputMethods.InputMethodManager)?.ShowSoftInput(_web, Android.Views.InputMethods.ShowFlags.Forced); } catch { } }, null); }
    /// <summary>
    /// The keyboard is hidden using the WebView's window token before the window is made
    /// non-focusable again.
    /// </summary>
    public void HideInput() { Android.App.Application.SynchronizationContext.Post(_ => { try { if (_lp == null || _wm == null || _container == null) return; (GetSystemService(Android.Content.Context.InputMethodService) as Android.Views.InputMethods.InputMethodManager)?.HideSoftInputFromWindow(_web?.WindowToken, Android.Views.InputMethods.HideSoftInputFlags.None); _lp.Flags |= WindowManagerFlags.NotFocusable; _wm.UpdateViewLayout(_container, _lp); } catch { } }, null); }

    // ★ 缩放手柄（⤡）：Canvas 绘制的透明 View，覆盖 _container 右下角；
    //   OnDraw 里绘制 3 条斜线，透明背景。由 ResizeTouch 处理触摸，调 ResizeWindow 改窗口宽高。
    private class ResizeGrip : View {
        /// <summary>
        /// A semi-transparent white stroke, 2 dp wide, shared by all three lines.
        /// </summary>
        private readonly Android.Graphics.Paint _paint;
        public ResizeGrip(Android.Content.Context ctx) : base(ctx) {
            float d = Resources!.DisplayMetrics!.Density;
            _paint = new Android.Graphics.Paint { Color = Android.Graphics.Color.Argb(170, 255, 255, 255), StrokeWidth = 2f*d, AntiAlias = true };
            SetBackgroundColor(Android.Graphics.Color.Transparent);
        }
        /// <summary>
        /// Draws three parallel diagonals across the bottom-right corner at 5, 11 and 17 dp from
        /// it, for example 10, 22 and 34 px at density 2.
        /// </summary>
        protected override void OnDraw(Android.Graphics.Canvas canvas) {
            float d = Resources!.DisplayMetrics!.Density;
            float w = Width, h = Height;
            // 3 条斜线
            for (int i=0;i<3;i++) { float off = 5f*d + i*6f*d; canvas.DrawLine(w - off, h, w, h - off, _paint); }
        }
    }

    /// <summary>
    /// Works from absolute pointer movement. Down stores the raw start point and the window's start
    /// size. Each Move asks for start size plus total delta, so a 665x1310 start moved +100,-50
    /// requests 765x1260.
    /// </summary>
    private class ResizeTouch : Java.Lang.Object, View.IOnTouchListener {
        private readonly OverlayService _svc;
        private float _rx, _ry, _sw, _sh; private bool _active;
        public ResizeTouch(OverlayService svc) { _svc = svc; }
        public bool OnTouch(View? v, MotionEvent? e) {
            if (e == null) return false;
            switch (e.ActionMasked) {
                case MotionEventActions.Down:
                    // If no params exist yet, the start size is 0, and ResizeWindow's minimum then
                    // applies.
                    _rx = e.RawX; _ry = e.RawY; _sw = _svc._lp != null ? _svc._lp.Width : 0; _sh = _svc._lp != null ? _svc._lp.Height : 0; _active = true;
                    _svc.Diag($"缩放开始(起点 {(int)_sw}x{(int)_sh})"); return true;
                case MotionEventActions.Move:
                    if (_active && _svc._lp != null) _svc.ResizeWindow(_sw + (e.RawX - _rx), _sh + (e.RawY - _ry));
                    return true;
                case MotionEventActions.Up: case MotionEventActions.Cancel:
                    if (_active && _svc._lp != null) _svc.Diag($"缩放结束 {_svc._lp.Width}x{_svc._lp.Height}");
                    _active = false; return true;
            }
            return false;
        }
    }

    // ★ 原生容器层拖拽：全部用 RawX/RawY（屏幕绝对坐标），
    //   保留指针初抓点相对窗口 (_lp.X,_lp.Y) 的偏移，移动时随指针移动，不跳。
    private class DragHandleTouch : Java.Lang.Object, View.IOnTouchListener {
        private readonly OverlayService _svc;
        /// <summary>
        /// The pointer's offset from the window's top-left, taken on Down. It keeps the window from
        /// jumping under the finger.
        /// </summary>
        private float _grabDx, _grabDy; private bool _active;
        public DragHandleTouch(OverlayService svc) { _svc = svc; }
        public bool OnTouch(View? v, MotionEvent? e) {
            if (e == null) return false;
            switch (e.ActionMasked) {
                // ★ 记下指针在窗口内的初抓偏移；释放时提交最后一次偏移
                case MotionEventActions.Down:
                    if (_svc._lp == null) return false;
                    // For example, with the window at X 200 and a touch at RawX 260, the grab
                    // offset is 60; a Move to RawX 500 targets X 440.
                    _grabDx = e.RawX - _svc._lp.X; _grabDy = e.RawY - _svc._lp.Y;
                    _active = true;
                    _svc.Diag($"拖拽开始({(int)e.RawX},{(int)e.RawY})");
                    return true;
                case MotionEventActions.Move:
                    // ★ touch 回调只存屏幕绝对目标位置到 _dragPending*，由 ScheduleDragCommit 合帧到下一帧提交；钳制在 CommitDrag 内
                    if (!_active || _svc._lp == null || _svc._wm == null || _svc._container == null) return true;
                    _svc._dragPendingX = e.RawX - _grabDx;
                    _svc._dragPendingY = e.RawY - _grabDy;
                    _svc.ScheduleDragCommit();
                    return true;
                case MotionEventActions.Up: case MotionEventActions.Cancel:
                    // Up commits at once so the last position doesn't wait for the tick. A tick
                    // still queued then finds the same position and skips the update.
                    if (_active) { if (_svc._lp != null) _svc.CommitDrag(); _svc.Diag($"拖拽结束 lp=({_svc._lp?.X},{_svc._lp?.Y})"); }
                    _active = false; return true;
            }
            return false;
        }
    }

    // ★ JS → 原生 bridge：隐藏、收起/展开、输入法、缩放比例
    private class AndroidBridge : Java.Lang.Object {
        /// <summary>
        /// Each method only forwards to the service, which handles the main-thread posting.
        /// </summary>
        private readonly OverlayService _svc;
        public AndroidBridge(OverlayService svc) { _svc = svc; }
        /// <summary>
        /// JavascriptInterface makes the method callable from page script, and Export gives the
        /// Java-side name the page uses.
        /// </summary>
        [Android.Webkit.JavascriptInterface]
        [Java.Interop.Export("hide")] public void Hide() { _svc.HideOverlay(); }
        [Android.Webkit.JavascriptInterface]
        [Java.Interop.Export("setMini")] public void SetMini() { _svc.SetMini(); }
        [Android.Webkit.JavascriptInterface]
        [Java.Interop.Export("setFull")] public void SetFull() { _svc.SetFull(); }
        [Android.Webkit.JavascriptInterface]
        [Java.Interop.Export("showInput")] public void ShowInput() { _svc.ShowInput(); }
        [Android.Webkit.JavascriptInterface]
        [Java.Interop.Export("hideInput")] public void HideInput() { _svc.HideInput(); }
        [Android.Webkit.JavascriptInterface]
        [Java.Interop.Export("setScale")] public void SetScale(float ratio) { _svc.SetScale(ratio); }
    }

    // ★ overlay 专用 WebViewClient：OnPageFinished 注入窗口控制按钮脚本
    private class PanelClient : WebViewClient {
        /// <summary>
        /// Runs after every page load, so a reload gets the window functions defined again.
        /// </summary>
        public override void OnPageFinished(Android.Webkit.WebView? view, string? url)
        {
            base.OnPageFinished(view, url);
            // winClose and winMin both hide the window. collapse and expand toggle the body's
            // 'mini' class and resize the window through setMini and setFull. Each call checks
            // that the bridge exists, so the page also works outside the overlay.
            view!.EvaluateJavascript(@"
                  (function(){
                    // ★ 拖动已由原生 DragHandleTouch（RawX/RawY 屏幕绝对坐标）接管，
                    //   HTML 的 .dragbar/.mini-bar 视觉保留，但不再注入 JS touchmove 拖拽（那条链路是抖动根因）。
                    //   这里 JS 只保留窗口控制按钮。
                    window.winClose = function(){ if (window.AndroidBridge) window.AndroidBridge.hide(); };
                    window.winMin = function(){ if (window.AndroidBridge) window.AndroidBridge.hide(); };
                    // ★ 收起/展开：切迷你条样式 + 窗口缩成小条 / 恢复全尺寸
                    window.collapse = function(){ document.body.classList.add('mini'); if (window.AndroidBridge) window.AndroidBridge.setMini(); };
                    window.expand = function(){ document.body.classList.remove('mini'); if (window.AndroidBridge) window.AndroidBridge.setFull(); };
                  })();
                ", null);
        }
    }
}
