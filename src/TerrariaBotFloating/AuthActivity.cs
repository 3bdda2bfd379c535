/*
 * Builds a sign-in screen in code that takes a license key, normalizes it, and verifies it off the
 * UI thread through AppAuth. A verified key is remembered and checked again automatically on the
 * next launch. OnCreate lays out the views, wires the edit box and buttons, restores any saved
 * key, and starts DoActivate and LoadNotices; both do their slow work on a pool thread and return
 * to the UI thread to touch views. Clean filters text as it is typed, while GetCode applies the
 * stricter key format only when activation is attempted. CrashLog is installed first in OnCreate;
 * it hooks the runtime's unhandled-exception events and appends timestamped lines to a size-capped
 * log file through a single background writer.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using TerrariaBotAuth;

namespace TerrariaBotFloating
{
    /// <summary>
    /// Launcher entry point. SingleTask keeps one instance in its task, so relaunching reuses it
    /// instead of stacking a second sign-in screen.
    /// </summary>
    [Activity(Label = "Terraria Bot", MainLauncher = true, LaunchMode = Android.Content.PM.LaunchMode.SingleTask)]
    internal class AuthActivity : Activity
    {
        private EditText _codeBox;
        private LinearLayout _inputCard, _successBox;
        private Button _activateBtn, _enterBtn;
        private TextView _status, _expiry;
        private ProgressBar _loading;
        private TextView _noticeBox;
        /// <summary>
        /// Background of the key box, kept in a field so the focus handler can restyle its border
        /// in place.
        /// </summary>
        private GradientDrawable _boxBg;
        /// <summary>
        /// Display density used by Dp to convert dp values to pixels. It is set near the top of
        /// OnCreate, so Dp and MakeBg give zero before that.
        /// </summary>
        private float _d;
        /// <summary>
        /// Re-entrancy flag for the text-changed handler, which rewrites the very text it is
        /// reacting to.
        /// </summary>
        private bool _updating;

        /// <summary>
        /// Characters a key body may contain: digits 2 to 9 and capitals without I, L and O.
        /// GetCode drops anything else, including the 0 and 1 that Clean still lets through.
        /// </summary>
        private const string Alphabet = "23456789ABCDEFGHJKMNPQRSTUVWXYZ";
        private const int BodyLen = 20;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // Installed before any other work so that failures later in OnCreate are still logged.
            CrashLog.Install(this);
            _d = Resources.DisplayMetrics.Density;
            // The status bar color is cosmetic, so any failure setting it is ignored.
            try { Window?.SetStatusBarColor(Color.Rgb(14, 16, 22)); } catch { }

            var bg = Color.Rgb(18, 20, 28);
            var card = Color.Rgb(26, 30, 43);
            var line = Color.Rgb(42, 48, 66);
            var txt = Color.Rgb(232, 236, 244);
            var sub = Color.Rgb(138, 147, 168);
            var acc = Color.Rgb(79, 124, 255);
            var ok = Color.Rgb(62, 207, 142);

            var scroll = new ScrollView(this) { Background = new ColorDrawable(bg) };
            var root = new LinearLayout(this) { Orientation = Orientation.Vertical };
            root.SetGravity(GravityFlags.CenterHorizontal);
            root.SetPadding(Dp(22), Dp(36), Dp(22), Dp(26));
            scroll.AddView(root, new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent));

            var title = new TextView(this) { Text = "Terraria Bot", Gravity = GravityFlags.Center, TextSize = 24, Typeface = Typeface.DefaultBold };
            title.SetTextColor(txt);
            root.AddView(title, new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent));
            var sub1 = new TextView(this) { Text = "Enter license key", Gravity = GravityFlags.Center, TextSize = 13 };
            sub1.SetTextColor(sub);
            root.AddView(sub1, new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent) { TopMargin = Dp(4) });

            _inputCard = new LinearLayout(this) { Orientation = Orientation.Vertical };
            _inputCard.Background = MakeBg(card, 16, line, 1);
            _inputCard.SetPadding(Dp(18), Dp(20), Dp(18), Dp(18));
            root.AddView(_inputCard, new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent) { TopMargin = Dp(28) });

            _boxBg = MakeBg(Color.Rgb(15, 18, 24), 10, line, 1);
            _codeBox = new EditText(this) { TextSize = 16, Typeface = Typeface.Monospace, Hint = "VIP-XXXXX-XXXXX-XXXXX-XXXXX" };
            _codeBox.SetSingleLine();
            _codeBox.Gravity = GravityFlags.Center;
            _codeBox.SetTextColor(txt);
            _codeBox.SetHintTextColor(Color.Rgb(60, 68, 88));
            _codeBox.Background = _boxBg;
            _codeBox.SetPadding(Dp(12), Dp(13), Dp(12), Dp(13));
            // These flags only ask the keyboard for capitals and no suggestions. Pasted or
            // hardware-typed text is not bound by them, so Clean still uppercases.
            _codeBox.InputType = InputTypes.ClassText | InputTypes.TextFlagCapCharacters | InputTypes.TextFlagNoSuggestions;
            _codeBox.ImeOptions = global::Android.Views.InputMethods.ImeAction.Done;
            _codeBox.EditorAction += (s, e) =>
            {
                // Done on the soft keyboard activates just like the button, and marking the event
                // handled stops the default action.
                if (e.ActionId == global::Android.Views.InputMethods.ImeAction.Done) { DoActivate(); e.Handled = true; }
            };
            _codeBox.AfterTextChanged += (s, e) =>
            {
                // Assigning _codeBox.Text below fires this handler again; the flag makes that
                // nested call return at once instead of recursing.
                if (_updating) return;
                _updating = true;
                // Rewrites only when Clean changed something, then puts the cursor at the end. For
                // example, pasting " vip-abcde fghjk" becomes "VIP-ABCDEFGHJK".
                try { string cur = _codeBox.Text ?? ""; var c = Clean(cur); if (c != cur) { _codeBox.Text = c; _codeBox.SetSelection(c.Length); } }
                finally { _updating = false; }
            };
            // Changes the shared _boxBg, so the border becomes 2 dp in the accent color while
            // focused and goes back to 1 dp in the line color otherwise.
            _codeBox.FocusChange += (s, fe) => _boxBg.SetStroke(Dp(fe.HasFocus ? 2 : 1), fe.HasFocus ? acc : line);
            _inputCard.AddView(_codeBox, new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent));

            var sr = new LinearLayout(this) { Orientation = Orientation.Horizontal };
            sr.SetGravity(GravityFlags.CenterHorizontal);
            _loading = new ProgressBar(this) { Visibility = ViewStates.Gone, Indeterminate = true };
            sr.AddView(_loading, new LinearLayout.LayoutParams(Dp(18), Dp(18)));
            _status = new TextView(this) { Text = " ", TextSize = 13, Gravity = GravityFlags.Center };
            _status.SetTextColor(sub);
            sr.AddView(_status, new LinearLayout.LayoutParams(0, ViewGroup.LayoutParams.WrapContent) { Weight = 1, LeftMargin = Dp(6) });
            _inputCard.AddView(sr, new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent) { TopMargin = Dp(14) });

            // The pressed state is added first because StateListDrawable picks the first matching
            // entry, and the empty state set matches everything.
            var btnBg = new StateListDrawable();
            btnBg.AddState(new[] { global::Android.Resource.Attribute.StatePressed }, MakeBg(Color.Rgb(60, 99, 216), 26));
            btnBg.AddState(new int[0], MakeBg(acc, 26));
            _activateBtn = new Button(this) { Text = "Activate", TextSize = 17, Typeface = Typeface.DefaultBold, Background = btnBg };
            _activateBtn.SetAllCaps(false);
            _activateBtn.SetTextColor(Color.White);
            _inputCard.AddView(_activateBtn, new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, Dp(52)) { TopMargin = Dp(4) });

            _successBox = new LinearLayout(this) { Orientation = Orientation.Vertical, Visibility = ViewStates.Gone };
            _successBox.Background = MakeBg(Color.Rgb(20, 40, 30), 12, Color.Rgb(42, 90, 66), 1);
            _successBox.SetPadding(Dp(16), Dp(14), Dp(16), Dp(14));

            _expiry = new TextView(this) { Text = "Activated", Gravity = GravityFlags.Center, TextSize = 15, Typeface = Typeface.DefaultBold };
            _expiry.SetTextColor(ok);
            _successBox.AddView(_expiry, new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent));

            var enterBg = new StateListDrawable();
            enterBg.AddState(new[] { global::Android.Resource.Attribute.StatePressed }, MakeBg(Color.Rgb(47, 168, 114), 26));
            enterBg.AddState(new int[0], MakeBg(Color.Rgb(62, 207, 142), 26));
            _enterBtn = new Button(this) { Text = "Enter Panel", TextSize = 17, Typeface = Typeface.DefaultBold, Background = enterBg };
            _enterBtn.SetAllCaps(false);
            _enterBtn.SetTextColor(Color.Rgb(10, 26, 18));
            _successBox.AddView(_enterBtn, new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, Dp(52)) { TopMargin = Dp(12) });
            root.AddView(_successBox, new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent) { TopMargin = Dp(16) });

            _noticeBox = new TextView(this) { Text = "", TextSize = 12, Gravity = GravityFlags.Left, Visibility = ViewStates.Gone };
            _noticeBox.SetLineSpacing(0, 1f);
            _noticeBox.SetTextColor(Color.Rgb(176, 184, 200));
            _noticeBox.SetPadding(Dp(14), Dp(12), Dp(14), Dp(12));
            _noticeBox.Background = MakeBg(Color.Rgb(20, 24, 34), 10, Color.Rgb(42, 48, 66), 1);
            root.AddView(_noticeBox, new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent) { TopMargin = Dp(12) });

            var deviceHint = new TextView(this) { Text = "Device bound to key. Contact admin to unbind.", Gravity = GravityFlags.Center, TextSize = 11 };
            deviceHint.SetTextColor(Color.Rgb(84, 92, 112));
            root.AddView(deviceHint, new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent) { TopMargin = Dp(18) });

            SetContentView(scroll);

            _activateBtn.Click += (_, __) => DoActivate();
            // Finishing this activity after starting the panel means Back from the panel does not
            // return to sign-in.
            _enterBtn.Click += (_, __) =>
            {
                StartActivity(new Intent(this, typeof(MainActivity)));
                Finish();
            };

            // A previously verified key is put back into the box, passing through the Clean
            // handler, and is checked again automatically. LoadNotices runs whether or not a key
            // was saved.
            var prefs = GetSharedPreferences("auth", global::Android.Content.FileCreationMode.Private);
            var saved = prefs.GetString("code", null);
            if (!string.IsNullOrEmpty(saved))
            {
                _codeBox.Text = saved;
                DoActivate();
            }
            LoadNotices();
        }

        /// <summary>
        /// Keystroke filter: it uppercases, keeps only A-Z, 0-9 and '-', and stops at 27
        /// characters, the length of VIP-XXXXX-XXXXX-XXXXX-XXXXX (4 + 20 + 3 dashes). Alphabet and
        /// grouping are left for GetCode.
        /// </summary>
        private static string Clean(string s)
        {
            var sb = new StringBuilder();
            string t = (s ?? "").ToUpperInvariant();
            foreach (char c in t)
            {
                if ((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-') sb.Append(c);
                if (sb.Length >= 27) break;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns the canonical key, or null if fewer than 20 Alphabet characters remain. For
        /// example, "ABCDEFGHJKMNPQRSTUVWXYZ" keeps its first 20 characters and becomes
        /// "VIP-ABCDE-FGHJK-MNPQR-STUVW". A key containing O or 1 loses those characters and may
        /// fall short.
        /// </summary>
        private string GetCode()
        {
            string raw = (_codeBox.Text ?? "").Trim().ToUpperInvariant();
            // The prefix is stripped before dashes are removed so that its V and P, which are in
            // Alphabet, are not read as body characters.
            if (raw.StartsWith("VIP-")) raw = raw.Substring(4);
            else if (raw.StartsWith("VIP")) raw = raw.Substring(3);
            var sb = new StringBuilder();
            foreach (char c in raw.Replace("-", ""))
            {
                if (Alphabet.IndexOf(c) >= 0) sb.Append(c);
                if (sb.Length >= BodyLen) break;
            }
            if (sb.Length < BodyLen) return null;
            string b = sb.ToString();
            // The body is exactly 20 characters here, so the four Substring calls cover it with no
            // remainder.
            return "VIP-" + b.Substring(0, 5) + "-" + b.Substring(5, 5) + "-" + b.Substring(10, 5) + "-" + b.Substring(15, 5);
        }

        private void DoActivate()
        {
            var code = GetCode();
            // Format errors are reported before any network work or button locking.
            if (code == null) { SetStatus("Invalid key format", 1); return; }
            // Hiding the keyboard is best-effort: CurrentFocus may be null, and any failure is
            // ignored.
            try { ((InputMethodManager)GetSystemService(InputMethodService)).HideSoftInputFromWindow(CurrentFocus?.WindowToken, 0); } catch { }
            // The button stays disabled until the result comes back, which blocks repeat taps
            // while a check is running.
            _activateBtn.Enabled = false;
            _loading.Visibility = ViewStates.Visible;
            SetStatus("Verifying...", 0);
            var c = code;
            // AppAuth.Activate runs on a pool thread so the UI thread is not held while it works;
            // every view change goes back through RunOnUiThread.
            Task.Run(() =>
            {
                var (ok, msg) = AppAuth.Activate(this, c);
                RunOnUiThread(() =>
                {
                    _activateBtn.Enabled = true;
                    _loading.Visibility = ViewStates.Gone;
                    if (ok)
                    {
                        // Only a successful key is saved, and in its canonical form c, which
                        // OnCreate re-checks on the next launch.
                        GetSharedPreferences("auth", global::Android.Content.FileCreationMode.Private).Edit().PutString("code", c).Apply();
                        // On success, msg from AppAuth follows the label; on failure, it is shown
                        // alone in the error color.
                        _expiry.Text = "Activated: " + msg;
                        _successBox.Visibility = ViewStates.Visible;
                        _inputCard.Visibility = ViewStates.Gone;
                        SetStatus(" ", 0);
                    }
                    else SetStatus(msg, 1);
                });
            });
        }

        /// <summary>
        /// lv 1 shows msg in error red; any other value uses the muted grey of the subtitle.
        /// </summary>
        private void SetStatus(string msg, int lv)
        {
            _status.Text = msg;
            _status.SetTextColor(lv == 1 ? Color.Rgb(229, 83, 75) : Color.Rgb(138, 147, 168));
        }

        /// <summary>
        /// A fetch failure is logged as a warning and treated as no notices. The box is always made
        /// visible, with a fixed placeholder when the text is empty or whitespace.
        /// </summary>
        private void LoadNotices()
        {
            Task.Run(() =>
            {
                string text = "";
                try { text = AppAuth.FetchNotices(); }
                catch (Exception e) { Android.Util.Log.Warn("AuthNotice", "LoadNotices ex: " + e.Message); }
                RunOnUiThread(() =>
                {
                    _noticeBox.Visibility = ViewStates.Visible;
                    _noticeBox.Text = string.IsNullOrWhiteSpace(text) ? "暂无公告" : text;
                });
            });
        }

        /// <summary>
        /// Truncates rather than rounds: at density 2.75, Dp(22) is 60.5 and becomes 60.
        /// </summary>
        private int Dp(float v) => (int)(v * _d);
        /// <summary>
        /// r is the corner radius and sw the stroke width, both in dp. A border is drawn only when
        /// a stroke color s is given.
        /// </summary>
        private GradientDrawable MakeBg(Color c, float r, Color? s = null, float sw = 1)
        {
            var g = new GradientDrawable();
            g.SetColor(c);
            g.SetCornerRadius(Dp(r));
            if (s != null) g.SetStroke(Dp(sw), s.Value);
            return g;
        }
    }

    /// <summary>
    /// Process-wide crash log. Write may be called from any thread; lines go into a queue that at
    /// most one background task drains into crash.log in the app's files directory.
    /// </summary>
    static class CrashLog
    {
        /// <summary>
        /// Null when the files directory could not be resolved, in which case EnsureWriter never
        /// starts a writer.
        /// </summary>
        static string _path;
        static Android.Content.Context _ctx;
        /// <summary>
        /// Guards both the single-writer flag and the file rotation and append.
        /// </summary>
        static readonly object _wlock = new object();
        static readonly System.Collections.Concurrent.ConcurrentQueue<string> _queue = new System.Collections.Concurrent.ConcurrentQueue<string>();
        static bool _writerRunning;
        /// <summary>
        /// Size above which crash.log is rotated: 512 KiB, or 524288 bytes.
        /// </summary>
        const long MAX_LOG = 512 * 1024;

        public static void Install(Android.Content.Context ctx)
        {
            // Keeps the application context rather than the activity, so the static field does not
            // keep the activity alive.
            _ctx = ctx.ApplicationContext;
            try { _path = System.IO.Path.Combine(_ctx.FilesDir.AbsolutePath, "crash.log"); } catch { }
            System.AppDomain.CurrentDomain.UnhandledException += (s, e) => Write("UnhandledException: " + (e.ExceptionObject?.ToString() ?? "null"));
            Android.Runtime.AndroidEnvironment.UnhandledExceptionRaiser += (s, e) =>
            {
                Write("AndroidUnhandled: " + e.Exception?.ToString());
                // Leaves the exception unhandled, so logging does not stop the normal crash.
                e.Handled = false;
            };
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, e) => Write("UnobservedTask: " + e.Exception?.ToString());
        }

        public static void Write(string msg)
        {
            // 入队后由后台线程落盘,不在调用线程上做文件 I/O。
            try { Android.Util.Log.Error("TerrariaBotFloating", msg); } catch { }
            // The timestamp is local time of day only, taken when the line is queued rather than
            // when it is written.
            _queue.Enqueue($"[{DateTime.Now:HH:mm:ss}] {msg}\n");
            EnsureWriter();
        }

        static void EnsureWriter()
        {
            // The check and the set happen under one lock, so two callers cannot both start a
            // writer.
            lock (_wlock) { if (_writerRunning || _path == null) return; _writerRunning = true; }
            System.Threading.Tasks.Task.Run(() =>
            {
                var sb = new System.Text.StringBuilder();
                // Whatever is left is flushed and the flag cleared in finally, so a failure while
                // draining still lets a later Write start a new writer.
                try
                {
                    while (_queue.TryDequeue(out var line))
                    {
                        sb.Append(line);
                        // Flushes in chunks of about 8 KB, so a long backlog is written in several
                        // appends rather than one large string.
                        if (sb.Length >= 8192) Flush(sb);
                    }
                }
                catch { }
                // A line queued after the last dequeue but before the flag clears starts the next writer.
                finally { Flush(sb); lock (_wlock) _writerRunning = false; if (!_queue.IsEmpty) EnsureWriter(); }
            });
        }

        static void Flush(System.Text.StringBuilder sb)
        {
            if (sb.Length == 0) return;
            // The buffer is emptied before writing, so a failed write drops that chunk instead of
            // retrying it.
            var chunk = sb.ToString(); sb.Clear();
            try
            {
                lock (_wlock)
                {
                    // Rotation is checked before each append. A file over the limit replaces any
                    // earlier crash.log.old, so at most the current file and one old file exist.
                    if (System.IO.File.Exists(_path) && new System.IO.FileInfo(_path).Length > MAX_LOG)
                    {
                        try { System.IO.File.Move(_path, _path + ".old", true); } catch { }
                    }
                    // AppendAllText creates crash.log when it is missing, including right after a
                    // rotation.
                    System.IO.File.AppendAllText(_path, chunk);
                }
            }
            catch { }
        }

        /// <summary>
        /// Callable from any thread: the toast is posted to the application's synchronization
        /// context, using the installed context, or Application.Context if Install has not run.
        /// </summary>
        public static void Toast(string msg)
        {
            try
            {
                var ctx = _ctx ?? Android.App.Application.Context;
                Android.App.Application.SynchronizationContext.Post(_ =>
                {
                    try { Android.Widget.Toast.MakeText(ctx, msg, Android.Widget.ToastLength.Long).Show(); } catch { }
                }, null);
            }
            catch { }
        }
    }
}
