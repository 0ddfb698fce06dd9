/*
 * The main window lists the image files of one folder, edits the selected one on an ImageCanvas,
 * and either saves the result or copies the source into a _failed folder. Opening an image always
 * goes through list selection. OpenFolder, the previous and next buttons, and CloseImage all work
 * by setting SelectedIndex, and List_SelectedIndexChanged asks before unsaved edits are discarded.
 * _index, _currentPath and _modified are kept in step by that handler, by CloseImage and by
 * saving, and UpdateTitle reflects them. Save paths and the comparison original are derived from
 * AppSettings at the moment they are needed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace ManualMosaicRetake
{
    /// <summary>
    /// メイン画面。フォルダの画像一覧・作業モード・編集キャンバス・保存／失敗コピー・外部アプリ連動。
    /// ダークテーマ UI。
    /// </summary>
    public class MainForm : Form
    {
        private ImageCanvas _canvas;
        private ListBox _list;
        private Button _btnUndo;
        private FlowLayoutPanel _pnlExternal;
        private Label _lblStatus;

        /// <summary>
        /// Full paths in list order; the list box shows only the file names, at the same indexes.
        /// </summary>
        private List<string> _files = new List<string>();
        private int _index = -1;            // 一覧で開いている位置
        private string _currentPath;        // 開いている画像（無ければ null）
        private string _folder;             // 一覧のフォルダ
        private bool _modified;             // 未保存の変更あり

        public MainForm(string initialFile)
        {
            // Must run before BuildExternalButtons, which fills the panel created here.
            InitializeComponent();
            BuildExternalButtons();
            _canvas.UndoStateChanged += (s, e) => _btnUndo.Enabled = _canvas.CanUndo;
            _canvas.ImageModified += (s, e) => { _modified = true; UpdateTitle(); };
            // Waiting for Shown gives the update message box a visible owner.
            Shown += (s, e) =>
            {
                if (AppSettings.CheckUpdateOnStartup) UpdateChecker.CheckForUpdateAsync(this, false);
            };
            UpdateTitle();
            // Both arguments use the full path because Directory.GetFiles builds its results on
            // the given absolute folder, and OpenFolder finds the file by exact, case-sensitive
            // string match. If there is no match, nothing is selected.
            if (initialFile != null) OpenFolder(Path.GetDirectoryName(Path.GetFullPath(initialFile)), Path.GetFullPath(initialFile));
        }

        // ============================================================
        // 画像一覧・読み込み
        // ============================================================

        private void OpenFolder(string folder, string file)
        {
            _folder = folder;
            _files = Directory.GetFiles(folder)
                .Where(f => Array.IndexOf(Program.ImageExts, Path.GetExtension(f).ToLower()) >= 0)
                .OrderBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase).ToList();
            // Resets _index to -1 so that selecting entry 0 again still counts as a change in the
            // handler, which otherwise returns when i equals _index.
            CloseImage();
            _list.Items.Clear();
            _list.Items.AddRange(_files.Select(f => (object)Path.GetFileName(f)).ToArray());
            // With no file given, the first entry opens. An empty folder fails the bounds check
            // and leaves the canvas empty.
            int i = file == null ? 0 : _files.IndexOf(file);
            if (i >= 0 && i < _files.Count) _list.SelectedIndex = i;
        }

        private void List_SelectedIndexChanged(object sender, EventArgs e)
        {
            int i = _list.SelectedIndex;
            if (i < 0 || i == _index) return;
            if (!ConfirmDiscard())
            {
                // 選択を戻す（戻した時の再入は i == _index で抜ける）
                _list.SelectedIndex = _index;
                return;
            }
            _index = i;
            _currentPath = _files[i];
            try
            {
                _canvas.LoadImage(_currentPath);
            }
            catch (Exception ex)
            {
                _canvas.ClearImage();
                // After a failed load, _index still points at the entry but _currentPath is null.
                // Save, copy to _failed and the external apps then do nothing until another entry
                // is picked.
                _currentPath = null;
                MessageBox.Show(this, "画像を読み込めませんでした。\n" + ex.Message, "ManualMosaicRetake",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            // Passes null when the load failed or when GetOriginalPath finds no original.
            _canvas.LoadOriginalFromFolder(_currentPath == null ? null : GetOriginalPath(_currentPath));
            _modified = false;
            _lblStatus.Text = $"{i + 1} / {_files.Count}";
            UpdateTitle();
        }

        /// <summary>
        /// 比較用の原画。上書き保存モードでは「フォルダ名 − 元画像フォルダ識別用の末尾ワード」の
        /// 隣フォルダにある同名ファイル、それ以外は開いたファイルそのもの。
        /// </summary>
        private static string GetOriginalPath(string path)
        {
            // In the other modes saves go elsewhere, so the opened file stays untouched and is
            // itself the original. For example, in SameFolder mode with FolderSuffix "_mosaic",
            // C:\x\work_mosaic\img.png gives C:\x\work\img.png. A folder named plain work, or an
            // empty suffix, gives null.
            if (AppSettings.SaveDest != SaveDestMode.SameFolder) return path;
            string folder = Path.GetDirectoryName(path);
            string name = Path.GetFileName(folder);
            string suffix = AppSettings.FolderSuffix;
            if (string.IsNullOrEmpty(suffix) || !name.EndsWith(suffix)) return null;
            return Path.Combine(Path.GetDirectoryName(folder), name.Substring(0, name.Length - suffix.Length), Path.GetFileName(path));
        }

        // 読み込み取消：画像を破棄して待ち受け状態へ
        private void CloseImage()
        {
            _canvas.ClearImage();
            _canvas.ClearOriginalFromFolder();
            _index = -1;
            // This raises SelectedIndexChanged, which returns at once because the index is
            // negative.
            _list.SelectedIndex = -1;
            _currentPath = null;
            _modified = false;
            UpdateTitle();
        }

        private bool ConfirmDiscard()
        {
            // Returns true at once when nothing is unsaved; otherwise only a Yes answer allows the
            // discard.
            return !_modified || MessageBox.Show(this, "保存していない変更があります。破棄しますか？", "ManualMosaicRetake",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;
        }

        private void UpdateTitle()
        {
            // For example, an edited a.png gives "* a.png - ManualMosaicRetake"; with no image
            // open, only the program name shows.
            Text = _currentPath == null ? "ManualMosaicRetake"
                : (_modified ? "* " : "") + Path.GetFileName(_currentPath) + " - ManualMosaicRetake";
        }

        private void BtnFolder_Click(object sender, EventArgs e)
        {
            using (var dlg = new FolderBrowserDialog())
            {
                dlg.Description = "画像フォルダを選択してください";
                dlg.SelectedPath = _folder ?? (Directory.Exists(AppSettings.WorkFolder) ? AppSettings.WorkFolder : "");
                // The discard question comes only after a folder is chosen, so cancelling the
                // folder browser never asks it.
                if (dlg.ShowDialog(this) != DialogResult.OK || !ConfirmDiscard()) return;
                OpenFolder(dlg.SelectedPath, null);
            }
        }

        private void OpenNext(int step)
        {
            // A step out of range does nothing. Inside the range, setting SelectedIndex runs the
            // normal load path, including the discard question and its revert.
            int i = _index + step;
            if (i >= 0 && i < _files.Count) _list.SelectedIndex = i;
        }

        // ============================================================
        // 保存・失敗コピー
        // ============================================================

        /// <summary>
        /// 保存先：上書き＝元ファイル / 同階層＝「フォルダ名＋末尾ワード」/ サブフォルダ＝フォルダ内の
        /// 「フォルダ名＋サブフォルダ末尾ワード」。別フォルダ時は設定に応じてファイル名に末尾ワードを付ける。
        /// </summary>
        private static string GetSavePath(string path)
        {
            // Take C:\x\work\img.png. SiblingFolder mode with FolderSuffix "_mosaic" gives
            // C:\x\work_mosaic\img.png. The remaining mode with SubFolderSuffix "" gives
            // C:\x\work\work\img.png. AppendSuffix with FileSuffix "_mosaic" changes the name to
            // img_mosaic.png. SameFolder returns the path unchanged, so saving there overwrites
            // the opened file.
            if (AppSettings.SaveDest == SaveDestMode.SameFolder) return path;
            string folder = Path.GetDirectoryName(path);
            string name = Path.GetFileName(folder);
            string dir = AppSettings.SaveDest == SaveDestMode.SiblingFolder
                ? Path.Combine(Path.GetDirectoryName(folder), name + AppSettings.FolderSuffix)
                : Path.Combine(folder, name + AppSettings.SubFolderSuffix);
            string file = AppSettings.SaveName == SaveNameMode.AppendSuffix
                ? Path.GetFileNameWithoutExtension(path) + AppSettings.FileSuffix + Path.GetExtension(path)
                : Path.GetFileName(path);
            return Path.Combine(dir, file);
        }

        private void BtnSave_Click(object sender, EventArgs e)
        {
            // The bitmap is fetched before the checks; nothing happens when no image is open.
            var bmp = _canvas.GetCurrentBitmap();
            if (_currentPath == null || bmp == null) return;
            string dest = GetSavePath(_currentPath);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                string ext = Path.GetExtension(dest).ToLower();
                // The format follows the destination extension. Any extension not listed, such as
                // .jpg or .jpeg, is written as JPEG, and .webp goes through WebP.
                if (ext == ".webp")
                {
                    using (var wp = new WebP())
                        wp.Save(bmp, dest);
                }
                else
                {
                    bmp.Save(dest, ext == ".png" ? ImageFormat.Png
                        : ext == ".bmp" ? ImageFormat.Bmp
                        : ext == ".gif" ? ImageFormat.Gif
                        : ext == ".tif" || ext == ".tiff" ? ImageFormat.Tiff
                        : ImageFormat.Jpeg);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "保存できませんでした。\n" + ex.Message, "ManualMosaicRetake",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Returning here skips CommitSave and keeps _modified, so the edits still count as
                // unsaved.
                return;
            }
            _canvas.CommitSave();
            _modified = false;
            UpdateTitle();
            _lblStatus.Text = "保存しました: " + dest;
        }

        /// <summary>
        /// Copies the source file from disk, not the edited bitmap, into a _failed folder beside
        /// it, creating that folder if needed.
        /// </summary>
        private void BtnFailed_Click(object sender, EventArgs e)
        {
            if (_currentPath == null) return;
            string dir = Path.Combine(Path.GetDirectoryName(_currentPath), "_failed");
            Directory.CreateDirectory(dir);
            string dest = Path.Combine(dir, Path.GetFileName(_currentPath));
            if (File.Exists(dest))
            {
                using (var dlg = new FailedConfirmDialog(dest, _currentPath))
                {
                    dlg.ShowDialog(this);
                    // Cancel, including closing the dialog without pressing a button, copies
                    // nothing.
                    if (dlg.Action == FailedConfirmDialog.ResultAction.Cancel) return;
                    // 別名：name_1.ext, name_2.ext … の最初の空き
                    for (int n = 1; dlg.Action == FailedConfirmDialog.ResultAction.Rename && File.Exists(dest); n++)
                        dest = Path.Combine(dir, Path.GetFileNameWithoutExtension(_currentPath) + "_" + n + Path.GetExtension(_currentPath));
                }
            }
            // For Overwrite the rename loop never runs, so dest keeps the existing name and the
            // copy replaces that file. For Rename, when img.png and img_1.png both exist, the loop
            // tries img_1.png and then stops at img_2.png.
            File.Copy(_currentPath, dest, true);
            _lblStatus.Text = "_failed にコピーしました: " + dest;
        }

        // ============================================================
        // 設定・外部アプリ
        // ============================================================

        private void BtnSettings_Click(object sender, EventArgs e)
        {
            using (var dlg = new SettingsForm())
            {
                if (dlg.ShowDialog(this) == DialogResult.OK) BuildExternalButtons();
            }
        }

        private void BuildExternalButtons()
        {
            // ToArray takes a copy because disposing a control removes it from the Controls
            // collection being walked.
            foreach (Control c in _pnlExternal.Controls.Cast<Control>().ToArray()) c.Dispose();
            var apps = new[]
            {
                (AppSettings.ExternalApp1Path, AppSettings.ExternalApp1Name, AppSettings.ExternalApp1Color),
                (AppSettings.ExternalApp2Path, AppSettings.ExternalApp2Name, AppSettings.ExternalApp2Color),
                (AppSettings.ExternalApp3Path, AppSettings.ExternalApp3Name, AppSettings.ExternalApp3Color),
            };
            foreach (var (path, name, color) in apps)
            {
                if (string.IsNullOrEmpty(path)) continue;
                // Each iteration has its own path variable, so each button starts its own program.
                // The image path is quoted as one argument. Because UseShellExecute is false, path
                // must name an executable rather than a document.
                var btn = Btn(name, (s, e) =>
                {
                    if (_currentPath == null) return;
                    try
                    {
                        Process.Start(new ProcessStartInfo(path, "\"" + _currentPath + "\"") { UseShellExecute = false });
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(this, "外部アプリを起動できませんでした。\n" + ex.Message, "ManualMosaicRetake",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                });
                btn.BackColor = Color.FromArgb(color);
                _pnlExternal.Controls.Add(btn);
            }
        }

        // ============================================================
        // キー・フォーカス・終了
        // ============================================================

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // KeyPreview is set on the form, so Escape reaches this method even while the canvas
            // has focus.
            if (e.KeyCode == Keys.Escape) _canvas.CancelSelection();
            base.OnKeyDown(e);
        }

        protected override void OnDeactivate(EventArgs e)
        {
            // ブラシ描画中にフォーカスを失ったら描画を終える
            _canvas.StopPainting();
            base.OnDeactivate(e);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!ConfirmDiscard()) e.Cancel = true;
            base.OnFormClosing(e);
        }

        // ============================================================
        // UI 構築
        // ============================================================

        private void InitializeComponent()
        {
            Text = "ManualMosaicRetake";
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(40, 40, 40);
            ForeColor = Color.FromArgb(220, 220, 220);
            Font = new Font("Meiryo UI", 9f);
            ClientSize = new Size(1280, 800);
            KeyPreview = true;

            _canvas = new ImageCanvas { Dock = DockStyle.Fill };
            _canvas.MouseEnter += (s, e) => _canvas.Focus();
            _canvas.MouseDown += (s, e) => _canvas.Focus();

            _list = new ListBox
            {
                Dock = DockStyle.Left, Width = 220, IntegralHeight = false,
                BackColor = Color.FromArgb(30, 30, 30), ForeColor = Color.FromArgb(220, 220, 220),
                BorderStyle = BorderStyle.None
            };
            _list.SelectedIndexChanged += List_SelectedIndexChanged;

            // ── 上部：操作ボタン ──
            var pnlTop = Row(DockStyle.Top);
            _btnUndo = Btn("元に戻す", (s, e) => _canvas.Undo());
            _btnUndo.Enabled = false;
            var btnOriginal = Btn("原画", null);
            btnOriginal.MouseDown += (s, e) => _canvas.ShowOriginalTemporary();
            btnOriginal.MouseUp += (s, e) => _canvas.RestoreWorkImage();
            pnlTop.Controls.AddRange(new Control[]
            {
                Btn("フォルダ", BtnFolder_Click),
                Btn("◀ 前へ", (s, e) => OpenNext(-1)),
                Btn("次へ ▶", (s, e) => OpenNext(1)),
                Btn("保存", BtnSave_Click),
                Btn("失敗へ", BtnFailed_Click),
                _btnUndo,
                Btn("リセット", (s, e) => _canvas.Reset()),
                Btn("読み込み取消", (s, e) => { if (ConfirmDiscard()) CloseImage(); }),
                Btn("ズームリセット", (s, e) => _canvas.ResetZoom()),
                btnOriginal,
                Btn("設定", BtnSettings_Click),
            });

            // ── 作業モード・選択モード ──
            var pnlMode = Row(DockStyle.Top);
            string[] drawNames = { "モザイク", "●", "●除去", "白塗り潰し", "黒塗り潰し", "白帯", "黒帯", "ぼかし" };
            for (int i = 0; i < drawNames.Length; i++)
            {
                var mode = (DrawMode)i;
                pnlMode.Controls.Add(ModeRadio(drawNames[i], mode == _canvas.DrawMode, () => _canvas.DrawMode = mode));
            }
            var pnlSelect = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(16, 0, 0, 0) };
            string[] selectNames = { "四角選択", "自由選択", "ブラシ" };
            for (int i = 0; i < selectNames.Length; i++)
            {
                var mode = (SelectMode)i;
                pnlSelect.Controls.Add(ModeRadio(selectNames[i], mode == _canvas.SelectMode, () => _canvas.SelectMode = mode));
            }
            pnlMode.Controls.Add(pnlSelect);

            // ── サイズ・強度 ──
            var pnlSize = Row(DockStyle.Top);
            pnlSize.Controls.AddRange(new Control[]
            {
                Lbl("ブロック"), Num(2, 200, _canvas.BlockSize, v => _canvas.BlockSize = (int)v),
                Lbl("ブラシ"), Num(1, 500, (decimal)_canvas.BrushSize, v => _canvas.BrushSize = (float)v),
                Lbl("モザイクブラシ"), Num(2, 1000, (decimal)_canvas.MosaicBrushSize, v => _canvas.MosaicBrushSize = (float)v),
                Lbl("ぼかしブラシ"), Num(2, 1000, (decimal)_canvas.BlurBrushSize, v => _canvas.BlurBrushSize = (float)v),
                Lbl("帯幅"), Num(1, 1000, (decimal)_canvas.BandWidth, v => _canvas.BandWidth = (float)v),
                Lbl("ぼかし強度"), Num(1, 100, _canvas.BlurStrength, v => _canvas.BlurStrength = (int)v),
            });

            // ── 下部：外部アプリ・状態表示 ──
            _pnlExternal = Row(DockStyle.Bottom);
            _lblStatus = new Label
            {
                Dock = DockStyle.Bottom, Height = 22, TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Color.FromArgb(170, 170, 170), Font = new Font("Meiryo UI", 8.5f)
            };

            // 先に追加したものほど後にドッキングされるので、キャンバスを最初に置いて残りを埋めさせる
            Controls.AddRange(new Control[] { _canvas, _list, pnlSize, pnlMode, pnlTop, _pnlExternal, _lblStatus });
        }

        // ---------- ヘルパー ----------
        private FlowLayoutPanel Row(DockStyle dock)
        {
            return new FlowLayoutPanel
            {
                Dock = dock, AutoSize = true, Padding = new Padding(4),
                BackColor = Color.FromArgb(40, 40, 40)
            };
        }

        private Button Btn(string text, EventHandler click)
        {
            var btn = new Button
            {
                Text = text, AutoSize = true, Height = 30,
                FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(70, 70, 70),
                ForeColor = Color.White, Font = new Font("Meiryo UI", 9f),
                Cursor = Cursors.Hand
            };
            btn.FlatAppearance.BorderSize = 0;
            if (click != null) btn.Click += click;
            return btn;
        }

        private RadioButton ModeRadio(string text, bool check, Action select)
        {
            var rad = new RadioButton
            {
                Text = text, Appearance = Appearance.Button, Checked = check, Height = 28,
                TextAlign = ContentAlignment.MiddleCenter, FlatStyle = FlatStyle.Flat,
                BackColor = check ? Color.FromArgb(40, 100, 180) : Color.FromArgb(60, 60, 60),
                ForeColor = Color.White, Font = new Font("Meiryo UI", 9f), Cursor = Cursors.Hand
            };
            // AutoSize is not set, so the width is the measured text plus 20 pixels of padding.
            rad.Width = TextRenderer.MeasureText(text, rad.Font).Width + 20;
            // Radio buttons in one container uncheck each other, so this handler fires for both
            // the old choice and the new one. Both recolor, but only the newly checked button
            // applies its mode. The draw modes and the selection modes sit in different panels, so
            // they form two independent groups.
            rad.CheckedChanged += (s, e) =>
            {
                // 選択中のボタンを青で示す
                rad.BackColor = rad.Checked ? Color.FromArgb(40, 100, 180) : Color.FromArgb(60, 60, 60);
                if (!rad.Checked) return;
                select();
                _canvas.RefreshBrushCursor();
            };
            return rad;
        }

        private Label Lbl(string text)
        {
            return new Label
            {
                Text = text, AutoSize = true, Margin = new Padding(8, 8, 2, 0),
                ForeColor = Color.FromArgb(170, 170, 170), Font = new Font("Meiryo UI", 8.5f)
            };
        }

        private NumericUpDown Num(decimal min, decimal max, decimal value, Action<decimal> set)
        {
            // Minimum and Maximum are assigned before Value, so Value is checked against this
            // range and must lie inside it. Value is also set before the ValueChanged handler is
            // attached, so the starting value is not written back to the canvas.
            var num = new NumericUpDown
            {
                Minimum = min, Maximum = max, Value = value, Width = 64, Margin = new Padding(0, 4, 4, 0),
                BackColor = Color.FromArgb(60, 60, 60), ForeColor = Color.White
            };
            num.ValueChanged += (s, e) => { set(num.Value); _canvas.RefreshBrushCursor(); };
            return num;
        }
    }
}
