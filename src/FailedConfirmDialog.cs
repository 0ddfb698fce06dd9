/*
 * A modal dark dialog that shows, side by side, the image already in the _failed folder and the
 * image about to be copied there, and records the user's choice in Action. The constructor builds
 * the controls first and then loads both previews into them. The caller reads only Action after
 * ShowDialog. Overwrite and Rename set it before closing, while the Cancel button or closing the
 * window any other way leaves the default Cancel.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ManualMosaicRetake
{
    // ═══════════════════════════════════════════════════════
    // 失敗移動の優先選択ダイアログ
    // ═══════════════════════════════════════════════════════
    public class FailedConfirmDialog : Form
    {
        public enum ResultAction { Overwrite, Rename, Cancel }
        public ResultAction Action { get; private set; } = ResultAction.Cancel;

        /// <summary>
        /// _existingPath is the file already in _failed and _newPath is the source about to be
        /// copied. Either may be missing, which LoadPreviews tolerates.
        /// </summary>
        private readonly string _existingPath;
        private readonly string _newPath;
        private PictureBox _pbExisting, _pbNew;
        private Label _lblExisting, _lblNew;
        private Button _btnOverwrite, _btnRename, _btnCancel;

        public FailedConfirmDialog(string existingPath, string newPath)
        {
            _existingPath = existingPath;
            _newPath = newPath;
            BuildUI();
            LoadPreviews();
        }

        private void BuildUI()
        {
            Text = "同名ファイルが存在します";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = MinimizeBox = false;
            BackColor = Color.FromArgb(32, 32, 32);
            ForeColor = Color.FromArgb(220, 220, 220);
            Font = new Font("Meiryo UI", 9f);
            // The 860 by 480 client area holds two 410 by 360 previews at x 10 and x 440 with a
            // 20-pixel gap between them, and a row of three 120-wide buttons at y 434.
            ClientSize = new Size(860, 480);

            var instrLbl = new Label
            {
                Text = "同名ファイルがすでに _failed フォルダに存在します。どちらの操作を行いますか？",
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft,
                Bounds = new Rectangle(10, 8, 840, 24),
                ForeColor = Color.FromArgb(220, 220, 220),
                Font = new Font("Meiryo UI", 9f),
            };

            // This caption is replaced by one carrying the file name once LoadPreviews runs; the
            // same happens to the other preview's caption.
            _lblExisting = new Label
            {
                Text = "既存（_failed 内）",
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Bounds = new Rectangle(10, 36, 410, 22),
                ForeColor = Color.FromArgb(180, 180, 100),
            };
            // Zoom mode scales each image to fit its 410 by 360 box while keeping the aspect
            // ratio, so previews of different sizes can be compared.
            _pbExisting = new PictureBox
            {
                Bounds = new Rectangle(10, 60, 410, 360),
                BackColor = Color.FromArgb(20, 20, 20),
                SizeMode = PictureBoxSizeMode.Zoom,
                BorderStyle = BorderStyle.FixedSingle,
            };

            _lblNew = new Label
            {
                Text = "新規（これからコピー）",
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Bounds = new Rectangle(440, 36, 410, 22),
                ForeColor = Color.FromArgb(100, 200, 120),
            };
            _pbNew = new PictureBox
            {
                Bounds = new Rectangle(440, 60, 410, 360),
                BackColor = Color.FromArgb(20, 20, 20),
                SizeMode = PictureBoxSizeMode.Zoom,
                BorderStyle = BorderStyle.FixedSingle,
            };

            // ボタン
            _btnOverwrite = new Button
            {
                Text = "上書き",
                Bounds = new Rectangle(220, 434, 120, 32),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(160, 60, 60),
                ForeColor = Color.White,
                Font = new Font("Meiryo UI", 9f, FontStyle.Bold),
                Cursor = Cursors.Hand,
            };
            _btnOverwrite.FlatAppearance.BorderSize = 0;
            // Action is assigned before DialogResult ends the modal loop, so the value is already
            // in place when the caller reads it.
            _btnOverwrite.Click += (s, e) => { Action = ResultAction.Overwrite; DialogResult = DialogResult.OK; Close(); };

            _btnRename = new Button
            {
                Text = "別名で保存",
                Bounds = new Rectangle(360, 434, 120, 32),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(50, 100, 160),
                ForeColor = Color.White,
                Font = new Font("Meiryo UI", 9f, FontStyle.Bold),
                Cursor = Cursors.Hand,
            };
            _btnRename.FlatAppearance.BorderSize = 0;
            // Rename only reports the choice; the caller searches for the free name.
            _btnRename.Click += (s, e) => { Action = ResultAction.Rename; DialogResult = DialogResult.OK; Close(); };

            _btnCancel = new Button
            {
                Text = "キャンセル",
                Bounds = new Rectangle(500, 434, 120, 32),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(56, 56, 56),
                ForeColor = Color.FromArgb(200, 200, 200),
                Font = new Font("Meiryo UI", 9f),
                Cursor = Cursors.Hand,
            };
            _btnCancel.FlatAppearance.BorderSize = 0;
            // Cancel also reports DialogResult.Cancel, but the caller tests Action, not the dialog
            // result.
            _btnCancel.Click += (s, e) => { Action = ResultAction.Cancel; DialogResult = DialogResult.Cancel; Close(); };

            Controls.AddRange(new Control[]
                { instrLbl, _lblExisting, _pbExisting, _lblNew, _pbNew,
                  _btnOverwrite, _btnRename, _btnCancel });
        }

        private void LoadPreviews()
        {
            // A missing or unreadable file yields null, which leaves that box empty instead of
            // failing the dialog.
            _pbExisting.Image = LoadSafe(_existingPath);
            _pbNew.Image = LoadSafe(_newPath);
            _lblExisting.Text = $"既存（_failed 内）：{Path.GetFileName(_existingPath)}";
            _lblNew.Text      = $"新規（コピー元）：{Path.GetFileName(_newPath)}";
        }

        /// <summary>
        /// Returns null when the file is absent or when any read or decode exception occurs.
        /// </summary>
        private static Image LoadSafe(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                // The file bytes are copied into memory so the file is not locked by the Image.
                // The stream is left open for the Image's lifetime, since GDI+ may read it later.
                return Image.FromStream(new MemoryStream(File.ReadAllBytes(path)));
            }
            catch { return null; }
        }

        /// <summary>
        /// The images made by LoadSafe belong to this form and are released with it; the
        /// null-conditional calls skip a box that was left empty.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _pbExisting.Image?.Dispose();
                _pbNew.Image?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
