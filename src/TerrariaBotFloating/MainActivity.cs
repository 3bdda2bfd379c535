/*
 * Builds the main screen in code and, before any UI, leaves for AuthActivity when
 * TileTable.Unlocked is false. Otherwise it starts LocalBackend, asks for notification permission,
 * and shows two buttons: one opens WebPanelActivity and the other starts the overlay flow. The
 * overlay flow and OnResume share _pendingOverlay. When overlay permission is missing, the flag is
 * set and a settings screen is opened. On return, OnResume starts OverlayService once permission
 * has been granted.
 */
using System;
using System.Net.Sockets;
using System.Text.Json;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Hardware;
using Android.Net;
using Android.Provider;

namespace TerrariaBotFloating
{
    // ---------------- 主页面 ----------------
    [Activity(Label = "Terraria Bot 面板", LaunchMode = Android.Content.PM.LaunchMode.SingleTask)]
    public class MainActivity : Activity
    {
        /// <summary>
        /// True only while the user has been sent to settings for overlay permission. OnResume
        /// clears it when it starts OverlayService, so a single settings trip starts the service at
        /// most once.
        /// </summary>
        private bool _pendingOverlay;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // Returning right after Finish stops crash logging, the backend and the layout from
            // being set up while not unlocked.
            if (!TerrariaBot.TileTable.Unlocked) { StartActivity(new Intent(this, typeof(AuthActivity))); Finish(); return; }
            CrashLog.Install(this);
            // 启动本地后端（机器人 + Web 面板）—— 核心功能，与悬浮窗权限无关
            LocalBackend.Start();
            // 拉取最新面板（热更新，失败静默）
            PanelUpdater.Check();

            // 提前请求通知权限（Android 13+）
            if (Build.VERSION.SdkInt >= BuildVersionCodes.Tiramisu && CheckSelfPermission(Android.Manifest.Permission.PostNotifications) != Android.Content.PM.Permission.Granted)
            {
                // Any exception from the request is swallowed, so building the screen always
                // continues.
                try { RequestPermissions(new[]{ Android.Manifest.Permission.PostNotifications }, 1001); } catch { }
            }

            // Sizes are written in dp and multiplied by density. For example, at density 3.0 the
            // 28 dp padding becomes 84 px, and the int cast truncates any fraction.
            float d = Resources.DisplayMetrics.Density;
            LinearLayout root = new LinearLayout(this) { Orientation = Orientation.Vertical };
            root.SetGravity(GravityFlags.Center);
            root.SetBackgroundColor(Color.White);
            root.SetPadding((int)(28 * d), (int)(24 * d), (int)(28 * d), (int)(24 * d));

            TextView title = new TextView(this) { Text = "Terraria Bot", Gravity = GravityFlags.Center, TextSize = 32f, Typeface = Typeface.DefaultBold };
            title.SetTextColor(Color.Rgb(22, 27, 34));
            root.AddView(title);

            TextView sub = new TextView(this) { Text = "Web 控制面板 · 机器人本地运行", Gravity = GravityFlags.Center, TextSize = 15f };
            sub.SetTextColor(Color.Rgb(118, 126, 141));
            sub.SetPadding(0, (int)(10 * d), 0, (int)(36 * d));
            root.AddView(sub);

            // 主按钮：打开 Web 面板
            Button bMain = new Button(this) { Text = "打开 Web 面板", TextSize = 19f };
            bMain.SetAllCaps(false);
            bMain.SetTextColor(Color.White);
            GradientDrawable primary = new GradientDrawable();
            primary.SetColor(Color.Rgb(109, 158, 255));
            // A 28 dp radius is half of the 56 dp button height set below, which gives fully
            // rounded ends.
            primary.SetCornerRadius(28 * d);
            bMain.Background = primary;
            bMain.Click += (s, e) => {
                StartActivity(new Intent(this, typeof(WebPanelActivity)));
            };
            LinearLayout.LayoutParams lp = new LinearLayout.LayoutParams((int)(248 * d), (int)(56 * d));
            root.AddView(bMain, lp);

            // 次要按钮：悬浮窗（可覆盖游戏操作）
            Button bOverlay = new Button(this) { Text = "悬浮窗（盖在游戏上）", TextSize = 15f };
            bOverlay.SetAllCaps(false);
            bOverlay.SetTextColor(Color.Rgb(74, 109, 158));
            bOverlay.SetBackgroundColor(Color.Transparent);
            bOverlay.Click += (s, e) => { StartOverlayFlow(); };
            LinearLayout.LayoutParams lp2 = new LinearLayout.LayoutParams((int)(220 * d), (int)(44 * d));
            lp2.SetMargins(0, (int)(16 * d), 0, 0);
            root.AddView(bOverlay, lp2);

            SetContentView(root);
        }

        protected override void OnResume()
        {
            base.OnResume();
            // 从系统设置页返回后，若已授权则自动拉起悬浮窗
            if (_pendingOverlay && Settings.CanDrawOverlays(this))
            {
                _pendingOverlay = false;
                StartService(new Intent(this, typeof(OverlayService)));
            }
        }

        private void StartOverlayFlow()
        {
            // When permission is already granted, the service starts at once and the flag is left
            // as it was.
            if (Settings.CanDrawOverlays(this))
            {
                StartService(new Intent(this, typeof(OverlayService)));
                return;
            }
            // The flag is set before launching settings, so it is already true when OnResume runs
            // on return. It stays true whichever of the fallbacks below is taken.
            _pendingOverlay = true;
            try
            {
                // The per-app overlay permission screen is tried first. If it cannot be started,
                // the app details screen is tried. If that also fails, a toast describes the
                // manual path.
                Intent intent = new Intent(Settings.ActionManageOverlayPermission,
                    Android.Net.Uri.Parse("package:" + PackageName));
                StartActivity(intent);
            }
            catch
            {
                try
                {
                    Intent intent = new Intent(Settings.ActionApplicationDetailsSettings,
                        Android.Net.Uri.Parse("package:" + PackageName));
                    StartActivity(intent);
                }
                catch
                {
                    Toast.MakeText(this, "请到 设置 → 应用 → Terraria Bot 面板 → 显示在其他应用上层 手动开启", ToastLength.Long).Show();
                }
            }
        }

        public override void OnBackPressed()
        {
            // Back only finishes this activity, and nothing here stops LocalBackend or
            // OverlayService.
            Finish();
        }
    }
}
