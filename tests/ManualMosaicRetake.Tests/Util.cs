/*
 * Provides the shared base for the UI tests. Each test gets a fresh temporary folder and no
 * settings file, and the helpers build test images, open the main form, find controls by type and
 * text, and reach private members through reflection. Mouse input calls the canvas's protected
 * handlers, with positions turned from image to control coordinates by its private ToCtrlPos.
 * Modal dialogs are answered by a WinForms timer that polls for a modal form while the blocking
 * action runs. Dispose closes all open forms and deletes the settings file and the folder.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ManualMosaicRetake;
using Xunit;

// WinForms と静的な AppSettings を共有するので、テストは順に実行する
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ManualMosaicRetake.Tests
{
    /// <summary>
    /// 各テストは空の設定と一時フォルダから始まる。
    /// </summary>
    public abstract class TestBase : IDisposable
    {
        /// <summary>
        /// A GUID-named folder under the temp path keeps the files of different tests apart.
        /// </summary>
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "mmr_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// settings.xml is looked for next to the AppSettings assembly, where the tests expect the
        /// app to read and write it.
        /// </summary>
        protected static readonly string SettingsPath =
            Path.Combine(Path.GetDirectoryName(typeof(AppSettings).Assembly.Location), "settings.xml");

        protected TestBase()
        {
            Directory.CreateDirectory(Dir);
            // Deleting the file before the reload makes each test start from the default settings.
            File.Delete(SettingsPath);
            ReloadSettings();
        }

        public void Dispose()
        {
            // ToArray copies the list first, because disposing forms changes Application.OpenForms
            // during the loop.
            foreach (Form f in Application.OpenForms.Cast<Form>().ToArray()) f.Dispose();
            File.Delete(SettingsPath);
            Directory.Delete(Dir, true);
        }

        // settings.xml を読み直す（静的コンストラクタを再実行）
        protected static void ReloadSettings() => typeof(AppSettings).TypeInitializer.Invoke(null, null);

        // 乱数ノイズの画像（モザイク・ぼかしで必ず変わる）
        protected string Noise(string name, int w = 120, int h = 90)
        {
            // A fixed seed gives the same noise on every run.
            var rnd = new Random(1);
            using (var bmp = new Bitmap(w, h))
            {
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                        bmp.SetPixel(x, y, Color.FromArgb(rnd.Next(256), rnd.Next(256), rnd.Next(256)));
                return SaveImage(bmp, name);
            }
        }

        protected string Solid(string name, Color color, int w = 120, int h = 90)
        {
            using (var bmp = new Bitmap(w, h))
            {
                using (var g = Graphics.FromImage(bmp)) g.Clear(color);
                return SaveImage(bmp, name);
            }
        }

        string SaveImage(Bitmap bmp, string name)
        {
            var path = Path.Combine(Dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The extension picks the writer: .webp goes through the WebP class at quality 100,
            // .jpg is saved as JPEG, and anything else as PNG; the match is case-sensitive, so
            // B.PNG is written as PNG.
            if (path.EndsWith(".webp")) new WebP().Save(bmp, path, 100);
            else bmp.Save(path, path.EndsWith(".jpg") ? ImageFormat.Jpeg : ImageFormat.Png);
            return path;
        }

        protected static MainForm Open(string file)
        {
            var form = new MainForm(file);
            form.Show();
            // DoEvents lets pending window messages run before the test touches the controls.
            Application.DoEvents();
            return form;
        }

        /// <summary>
        /// Searches depth first, checking each control before its children, and returns the first
        /// match in control order, or null if none matches.
        /// </summary>
        protected static T Find<T>(Control root, Func<T, bool> match = null) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                if (c is T t && (match == null || match(t))) return t;
                var found = Find(c, match);
                if (found != null) return found;
            }
            return null;
        }

        protected static Button Btn(Control root, string text) => Find<Button>(root, b => b.Text == text);
        /// <summary>
        /// Throws if no button has that text, because Btn then returns null.
        /// </summary>
        protected static void Click(Control root, string text) => Btn(root, text).PerformClick();
        protected static ImageCanvas Canvas(Control root) => Find<ImageCanvas>(root);
        protected static void Mode(Control root, string text) => Find<RadioButton>(root, r => r.Text == text).Checked = true;
        protected static Color Px(ImageCanvas c, int x, int y) => c.GetCurrentBitmap().GetPixel(x, y);

        /// <summary>
        /// Reads a private instance field by name; only fields declared on the runtime type are
        /// found, not private fields of a base class.
        /// </summary>
        protected static T Field<T>(object obj, string name) =>
            (T)obj.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(obj);

        // 数値ボックス（ラベルの次のコントロール）
        protected static NumericUpDown Num(Control root, string label)
        {
            var lbl = Find<Label>(root, l => l.Text == label);
            // Relies on the numeric box being the control right after its label in the same
            // parent.
            return (NumericUpDown)lbl.Parent.Controls[lbl.Parent.Controls.IndexOf(lbl) + 1];
        }

        // 画像座標 → キャンバスの画面座標
        protected static PointF Ctrl(ImageCanvas c, PointF img) =>
            (PointF)typeof(ImageCanvas).GetMethod("ToCtrlPos", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { img });

        // 保護されたイベント処理を呼ぶ
        protected static void Call(Control c, string handler, EventArgs e) =>
            c.GetType().GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { e });

        // マウス処理（キャンバスでは座標を画像座標で渡す）
        protected static void Mouse(Control c, string handler, MouseButtons button, PointF img, int delta = 0)
        {
            // For the canvas the image point is converted to control coordinates; any other
            // control gets the point as it is.
            var p = c is ImageCanvas canvas ? Ctrl(canvas, img) : img;
            // Coordinates are rounded to whole pixels, and the click count is always 1.
            Call(c, handler, new MouseEventArgs(button, 1, (int)Math.Round(p.X), (int)Math.Round(p.Y), delta));
        }

        // 左ドラッグ：最初の点で押し、途中の点を通って最後の点で離す
        protected static void Drag(ImageCanvas c, params PointF[] pts)
        {
            // At least one point is needed; with a single point the press and release happen at
            // the same spot with no move.
            Mouse(c, "OnMouseDown", MouseButtons.Left, pts[0]);
            foreach (var p in pts.Skip(1)) Mouse(c, "OnMouseMove", MouseButtons.Left, p);
            Mouse(c, "OnMouseUp", MouseButtons.Left, pts[pts.Length - 1]);
        }

        // 中心 (cx, cy)・半径 r の円を一周して2点目まで戻る点列（自由選択用、始点は最初の移動点）
        protected static PointF[] Circle(float cx, float cy, float r, float turn = 1f)
        {
            // Makes 26 points at steps of 1/24 turn. For cx 50, cy 40 and r 20, point 0 is (70,40)
            // and point 6 is about (50,60). A turn below 1 covers only part of the circle.
            return Enumerable.Range(0, 26).Select(i => new PointF(
                cx + r * (float)Math.Cos(turn * 2 * Math.PI * i / 24),
                cy + r * (float)Math.Sin(turn * 2 * Math.PI * i / 24))).ToArray();
        }

        // モーダルなダイアログ（確認・メッセージ）が開いたら answer で応答する
        protected static void Answer(Action act, Action<Form> answer)
        {
            // This is the WinForms timer, whose Tick runs on the UI thread inside the modal loop
            // that the blocking action starts.
            using (var timer = new Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    // Each tick takes any open modal form; the answer must close it, or the next
                    // tick calls answer again on the same dialog.
                    var dlg = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal);
                    if (dlg != null) answer(dlg);
                };
                timer.Start();
                // act blocks this thread while a modal dialog is open, and the timer is disposed
                // once it returns.
                act();
            }
        }

        // MessageBox の「はい」/「いいえ」などを押す
        protected static Action<Form> Press(string text) => dlg => Find<Button>(dlg, b => b.Text.Contains(text)).PerformClick();
    }
}
