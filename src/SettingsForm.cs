/*
 * Dialog that edits the global AppSettings values for save destination, file naming, work folder,
 * three external app slots and the startup update check. The constructor builds every control in
 * InitializeComponent and only then copies the current settings into them with LoadValues. Radio
 * CheckedChanged events re-run UpdateEnabled to keep dependent inputs enabled or disabled. Nothing
 * is written back until OK, where BtnOk_Click validates, applies defaults, stores every field and
 * calls AppSettings.Save. The slot buttons share one handler per kind and find their row through
 * Tag.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ManualMosaicRetake
{
    /// <summary>
    /// 保存設定・作業フォルダ・外部アプリ連動・アップデート確認の一括設定画面。
    /// ダークテーマ UI。
    /// </summary>
    public class SettingsForm : Form
    {
        private System.ComponentModel.IContainer components;

        // ── 保存先グループ ──
        private GroupBox _grpDest;
        private RadioButton _radSame;
        private Label _lblSameSuffix;
        private TextBox _txtSameSuffix;
        private RadioButton _radSibling;
        private Label _lblFolderSuffix;
        private TextBox _txtFolderSuffix;
        private RadioButton _radSub;
        private Label _lblSubFolderSuffix;
        private TextBox _txtSubFolderSuffix;

        // ── ファイル名グループ ──
        private GroupBox _grpFileName;
        /// <summary>
        /// The file-name radios sit in their own panel inside a separate group, so they form a
        /// radio set independent of the three destination radios.
        /// </summary>
        private Panel _pnlFileName;
        private RadioButton _radNameSame;
        private RadioButton _radNameSuffix;
        private Label _lblFileSuffix;
        private TextBox _txtFileSuffix;

        // ── 作業フォルダグループ ──
        private GroupBox _grpWork;
        private TextBox _txtWorkFolder;
        private Button _btnWorkFolder;

        // ── 外部アプリ連動グループ ──
        private GroupBox _grpExternalApp;
        /// <summary>
        /// Parallel arrays indexed by slot 0 to 2. Each browse and colour button stores its index
        /// in Tag, so one handler serves all three rows.
        /// </summary>
        private Label[] _lblExtSlot = new Label[3];
        private TextBox[] _txtExtPath = new TextBox[3];
        private Button[] _btnExtBrowse = new Button[3];
        private TextBox[] _txtExtName = new TextBox[3];
        private Button[] _btnExtColor = new Button[3];

        // ── アップデート確認グループ ──
        private GroupBox _grpUpdate;
        private CheckBox _chkCheckUpdate;
        private Button _btnCheckUpdateNow;

        // ── ボタン ──
        private Button _btnOk;
        private Button _btnCancel;

        /// <summary>
        /// InitializeComponent must run first, because LoadValues writes into controls that would
        /// otherwise still be null.
        /// </summary>
        public SettingsForm()
        {
            InitializeComponent();
            LoadValues();
        }

        // ============================================================
        // 初期値
        // ============================================================

        private void LoadValues()
        {
            // There is no default branch, so a value outside the three modes leaves every
            // destination radio unchecked, and OK then takes the SubFolder branch.
            switch (AppSettings.SaveDest)
            {
                case SaveDestMode.SameFolder: _radSame.Checked = true; break;
                case SaveDestMode.SiblingFolder: _radSibling.Checked = true; break;
                case SaveDestMode.SubFolder: _radSub.Checked = true; break;
            }
            // The overwrite box and the sibling box both show the same FolderSuffix setting. The
            // destination chosen on OK decides which box is read back.
            _txtSameSuffix.Text = AppSettings.FolderSuffix;
            _txtFolderSuffix.Text = AppSettings.FolderSuffix;
            _txtSubFolderSuffix.Text = AppSettings.SubFolderSuffix;

            if (AppSettings.SaveName == SaveNameMode.SameName)
            {
                _radNameSame.Checked = true;
            }
            else
            {
                _radNameSuffix.Checked = true;
            }
            _txtFileSuffix.Text = AppSettings.FileSuffix;

            _txtWorkFolder.Text = AppSettings.WorkFolder;

            SetSlot(0, AppSettings.ExternalApp1Path, AppSettings.ExternalApp1Name, AppSettings.ExternalApp1Color);
            SetSlot(1, AppSettings.ExternalApp2Path, AppSettings.ExternalApp2Name, AppSettings.ExternalApp2Color);
            SetSlot(2, AppSettings.ExternalApp3Path, AppSettings.ExternalApp3Name, AppSettings.ExternalApp3Color);

            _chkCheckUpdate.Checked = AppSettings.CheckUpdateOnStartup;

            // Setting Checked above already fires CheckedChanged part-way through loading, so this
            // final call makes the enabled states match the fully loaded values.
            UpdateEnabled();
        }

        private void SetSlot(int i, string path, string name, int colorArgb)
        {
            _txtExtPath[i].Text = path;
            _txtExtName[i].Text = name;
            // Color.FromArgb(int) restores alpha as well, matching the ToArgb value stored on OK.
            _btnExtColor[i].BackColor = Color.FromArgb(colorArgb);
        }

        // ============================================================
        // CheckedChanged ハンドラ
        // ============================================================

        private void UpdateEnabled()
        {
            // Overwrite mode enables only its own suffix box and disables the whole file-name
            // group, since that mode always keeps the name. Example: sibling plus append-suffix
            // enables just the folder suffix and file suffix boxes.
            bool same = _radSame.Checked;
            _txtSameSuffix.Enabled = same;
            _txtFolderSuffix.Enabled = !same && _radSibling.Checked;
            _txtSubFolderSuffix.Enabled = !same && _radSub.Checked;
            _txtFileSuffix.Enabled = !same && _radNameSuffix.Checked;
            _grpFileName.Enabled = !same;
        }

        /// <summary>
        /// Shared by all five radios. A switch raises CheckedChanged on both the radio turning off
        /// and the one turning on, so this may run twice; it recomputes everything from scratch, so
        /// that is harmless.
        /// </summary>
        private void RadSave_CheckedChanged(object sender, EventArgs e)
        {
            UpdateEnabled();
        }

        private void BtnWorkFolder_Click(object sender, EventArgs e)
        {
            using (FolderBrowserDialog dlg = new FolderBrowserDialog())
            {
                dlg.Description = "作業フォルダを選択してください";
                // An empty SelectedPath lets the dialog choose its own start when the stored
                // folder no longer exists.
                dlg.SelectedPath = Directory.Exists(_txtWorkFolder.Text) ?
                    _txtWorkFolder.Text : "";
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    _txtWorkFolder.Text = dlg.SelectedPath;
                }
            }
        }

        private void BtnExtBrowse_Click(object sender, EventArgs e)
        {
            // Tag was boxed as an int when the slot buttons were built, so this unboxing cast
            // yields the row index 0 to 2.
            int i = (int)((Button)sender).Tag;
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Title = "外部アプリを選択してください";
                dlg.Filter = "実行ファイル|*.exe|すべてのファイル|*.*";
                dlg.FilterIndex = 1;
                // Browsing starts in the current exe's folder only if that file still exists.
                if (File.Exists(_txtExtPath[i].Text))
                {
                    dlg.InitialDirectory = Path.GetDirectoryName(_txtExtPath[i].Text);
                }
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    _txtExtPath[i].Text = dlg.FileName;
                }
            }
        }

        private void BtnExtColor_Click(object sender, EventArgs e)
        {
            int i = (int)((Button)sender).Tag;
            using (ColorDialog dlg = new ColorDialog())
            {
                // The button's BackColor is the only place the chosen colour lives until OK copies
                // it into settings.
                dlg.Color = _btnExtColor[i].BackColor;
                dlg.FullOpen = true;
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    _btnExtColor[i].BackColor = dlg.Color;
                }
            }
        }

        private void BtnCheckUpdateNow_Click(object sender, EventArgs e)
        {
            // Runs on demand regardless of the startup checkbox, which is persisted only on OK.
            UpdateChecker.CheckForUpdateAsync(this, true);
        }

        // ============================================================
        // OK / キャンセル
        // ============================================================

        private void BtnOk_Click(object sender, EventArgs e)
        {
            // In overwrite mode an empty suffix falls back to _mosaic and the name is forced to
            // SameName. FileSuffix keeps its previous value.
            if (_radSame.Checked)
            {
                AppSettings.SaveDest = SaveDestMode.SameFolder;
                AppSettings.FolderSuffix = _txtSameSuffix.Text.Trim();
                if (string.IsNullOrEmpty(AppSettings.FolderSuffix))
                {
                    AppSettings.FolderSuffix = "_mosaic";
                }
                AppSettings.SaveName = SaveNameMode.SameName;
            }
            else
            {
                // Only sibling mode rejects an empty folder word. It warns, focuses the box and
                // returns, so the dialog stays open and nothing is saved.
                if (_radSibling.Checked)
                {
                    string fs = _txtFolderSuffix.Text.Trim();
                    if (string.IsNullOrEmpty(fs))
                    {
                        MessageBox.Show("フォルダ末尾ワードを入力してください。", "ManualMosaicRetake",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        _txtFolderSuffix.Focus();
                        return;
                    }
                    AppSettings.SaveDest = SaveDestMode.SiblingFolder;
                    AppSettings.FolderSuffix = fs;
                }
                else
                {
                    // Subfolder mode also stores FolderSuffix from the sibling box, defaulting to
                    // _mosaic. SubFolderSuffix is saved as typed and may be empty.
                    AppSettings.SaveDest = SaveDestMode.SubFolder;
                    AppSettings.FolderSuffix = _txtFolderSuffix.Text.Trim();
                    if (string.IsNullOrEmpty(AppSettings.FolderSuffix))
                    {
                        AppSettings.FolderSuffix = "_mosaic";
                    }
                    AppSettings.SubFolderSuffix = _txtSubFolderSuffix.Text.Trim();
                }

                AppSettings.SaveName = _radNameSame.Checked ? SaveNameMode.SameName : SaveNameMode.AppendSuffix;
                // An empty file suffix is saved as _mosaic even when SameName is chosen, so a
                // later switch to AppendSuffix always has a word.
                AppSettings.FileSuffix = _txtFileSuffix.Text.Trim();
                if (string.IsNullOrEmpty(AppSettings.FileSuffix))
                {
                    AppSettings.FileSuffix = "_mosaic";
                }
            }

            AppSettings.WorkFolder = _txtWorkFolder.Text.Trim();

            AppSettings.ExternalApp1Path = _txtExtPath[0].Text.Trim();
            // Blank or whitespace-only names fall back to a numbered default label. Paths are
            // stored trimmed and may be empty.
            AppSettings.ExternalApp1Name = string.IsNullOrWhiteSpace(_txtExtName[0].Text) ? "外部アプリ1" : _txtExtName[0].Text.Trim();
            AppSettings.ExternalApp1Color = _btnExtColor[0].BackColor.ToArgb();

            AppSettings.ExternalApp2Path = _txtExtPath[1].Text.Trim();
            AppSettings.ExternalApp2Name = string.IsNullOrWhiteSpace(_txtExtName[1].Text) ? "外部アプリ2" : _txtExtName[1].Text.Trim();
            AppSettings.ExternalApp2Color = _btnExtColor[1].BackColor.ToArgb();

            AppSettings.ExternalApp3Path = _txtExtPath[2].Text.Trim();
            AppSettings.ExternalApp3Name = string.IsNullOrWhiteSpace(_txtExtName[2].Text) ? "外部アプリ3" : _txtExtName[2].Text.Trim();
            AppSettings.ExternalApp3Color = _btnExtColor[2].BackColor.ToArgb();

            AppSettings.CheckUpdateOnStartup = _chkCheckUpdate.Checked;

            // Saving happens before closing with OK, so AppSettings already holds and has
            // persisted the new values when ShowDialog returns.
            AppSettings.Save();
            DialogResult = DialogResult.OK;
            Close();
        }

        private void BtnCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        // ============================================================
        // UI 構築
        // ============================================================

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds a fixed-pixel layout (AutoScaleMode.None) from top to bottom. Each group is
        /// placed at curY, and curY then advances by the group's height plus 10. Traced, the groups
        /// start at 12, 304, 439, 534 and 682, the buttons sit at 757, and the form is 757 + 30 +
        /// 70 = 857 px tall. External app rows sit at slotY = 28 + i × 34, giving 28, 62 and 96.
        /// </summary>
        private void InitializeComponent()
        {
            Text = "保存設定";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.FromArgb(40, 40, 40);
            ForeColor = Color.FromArgb(220, 220, 220);
            AutoScaleMode = AutoScaleMode.None;
            Font = new Font("Meiryo UI", 9f);

            int x = 12;
            int groupW = 580;
            int curY = x;

            // ── 保存先グループ ──
            _grpDest = Grp("保存先", x, curY, groupW, 282);
            curY += _grpDest.Height + 10;

            Label lblOverwrite = new Label { Text = "上書き保存", Location = new Point(10, 28), AutoSize = true, ForeColor = Color.FromArgb(170, 170, 170), Font = new Font("Meiryo UI", 8.5f) };
            _radSame = Rad("上書き保存（同じフォルダ・同じファイル名で元ファイルを上書き）", 10, 50);
            _radSame.CheckedChanged += RadSave_CheckedChanged;
            _lblSameSuffix = new Label { Text = "元画像フォルダ識別用の末尾ワード:", Location = new Point(28, 82), Width = 218, Height = 20, AutoSize = false, ForeColor = Color.FromArgb(170, 170, 170), Font = new Font("Meiryo UI", 8.5f) };
            _txtSameSuffix = Txt(250, 79, 140);

            Label lineOver = new Label { Location = new Point(10, 118), Width = groupW - 20, Height = 1, BackColor = Color.FromArgb(80, 80, 80), AutoSize = false };

            Label lblSeparate = new Label { Text = "別フォルダに保存", Location = new Point(10, 128), AutoSize = true, ForeColor = Color.FromArgb(170, 170, 170), Font = new Font("Meiryo UI", 8.5f) };

            _radSibling = Rad("同じ階層に末尾ワード付きフォルダを作成", 10, 150);
            _lblFolderSuffix = Lbl("フォルダ末尾ワード:", 28, 179);
            _txtFolderSuffix = Txt(168, 176, 140);

            _radSub = Rad("元フォルダのサブフォルダ", 10, 214);
            _lblSubFolderSuffix = Lbl("サブフォルダ末尾ワード:", 28, 243);
            _lblSubFolderSuffix.Width = 160;
            _txtSubFolderSuffix = Txt(196, 242, 120);
            Label lblHint = new Label { Text = "※空欄 = フォルダ名と同名", Location = new Point(324, 245), AutoSize = true, ForeColor = Color.FromArgb(130, 130, 130), Font = new Font("Meiryo UI", 7.5f) };

            _radSibling.CheckedChanged += RadSave_CheckedChanged;
            _radSub.CheckedChanged += RadSave_CheckedChanged;

            _grpDest.Controls.AddRange(new Control[] {
                lblOverwrite, _radSame, _lblSameSuffix, _txtSameSuffix,
                lineOver, lblSeparate,
                _radSibling, _lblFolderSuffix, _txtFolderSuffix,
                _radSub, _lblSubFolderSuffix, _txtSubFolderSuffix, lblHint
            });

            // ── ファイル名グループ ──
            _grpFileName = Grp("ファイル名（別フォルダに保存時）", x, curY, groupW, 125);
            curY += _grpFileName.Height + 10;
            _pnlFileName = new Panel { Location = new Point(0, 0), Size = new Size(groupW, 125), BackColor = Color.Transparent };
            _radNameSame = Rad("元のファイル名と同じ", 10, 28);
            _radNameSuffix = Rad("末尾にワードを付ける", 10, 58);
            _lblFileSuffix = Lbl("ファイル末尾ワード:", 28, 88);
            _txtFileSuffix = Txt(168, 85, 140);
            _radNameSame.CheckedChanged += RadSave_CheckedChanged;
            _radNameSuffix.CheckedChanged += RadSave_CheckedChanged;
            _pnlFileName.Controls.AddRange(new Control[] { _radNameSame, _radNameSuffix, _lblFileSuffix, _txtFileSuffix });
            _grpFileName.Controls.Add(_pnlFileName);

            // ── 作業フォルダグループ ──
            _grpWork = Grp("作業フォルダ（フォルダ参照時のデフォルト位置）", x, curY, groupW, 85);
            curY += _grpWork.Height + 10;
            _txtWorkFolder = new TextBox
            {
                Location = new Point(10, 36), Width = 460,
                BackColor = Color.FromArgb(60, 60, 60), ForeColor = Color.White,
                Font = new Font("Meiryo UI", 8.5f), ReadOnly = true
            };
            _btnWorkFolder = new Button
            {
                Text = "参照", Location = new Point(478, 32), Width = 80, Height = 30,
                FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(70, 70, 70),
                ForeColor = Color.White, Font = new Font("Meiryo UI", 8.5f),
                Cursor = Cursors.Hand
            };
            _btnWorkFolder.FlatAppearance.BorderSize = 0;
            _btnWorkFolder.Click += BtnWorkFolder_Click;
            _grpWork.Controls.AddRange(new Control[] { _txtWorkFolder, _btnWorkFolder });

            // ── 外部アプリ連動グループ ──
            _grpExternalApp = Grp("外部アプリ連動（メイン画面下部にボタンとして最大3つ表示）", x, curY, groupW, 138);
            curY += _grpExternalApp.Height + 10;

            var extControls = new System.Collections.Generic.List<Control>();
            for (int i = 0; i < 3; i++)
            {
                int slotY = 28 + i * 34;
                _lblExtSlot[i] = new Label
                {
                    Text = "アプリ" + (i + 1),
                    Location = new Point(10, slotY + 4),
                    Width = 50,
                    AutoSize = false,
                    ForeColor = Color.FromArgb(170, 170, 170),
                    Font = new Font("Meiryo UI", 8.5f)
                };
                _txtExtPath[i] = new TextBox
                {
                    Location = new Point(62, slotY), Width = 168, Height = 24,
                    BackColor = Color.FromArgb(60, 60, 60), ForeColor = Color.White,
                    Font = new Font("Meiryo UI", 8.5f), ReadOnly = true
                };
                _btnExtBrowse[i] = new Button
                {
                    Text = "参照", Location = new Point(236, slotY - 3), Width = 80, Height = 30,
                    FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(70, 70, 70),
                    ForeColor = Color.White, Font = new Font("Meiryo UI", 8.5f),
                    Cursor = Cursors.Hand, Tag = i
                };
                _btnExtBrowse[i].FlatAppearance.BorderSize = 0;
                _btnExtBrowse[i].Click += BtnExtBrowse_Click;
                _txtExtName[i] = new TextBox
                {
                    Location = new Point(322, slotY), Width = 104, Height = 24,
                    BackColor = Color.FromArgb(60, 60, 60), ForeColor = Color.White,
                    Font = new Font("Meiryo UI", 8.5f)
                };
                _btnExtColor[i] = new Button
                {
                    Text = "色", Location = new Point(432, slotY - 3), Width = 40, Height = 30,
                    FlatStyle = FlatStyle.Flat, ForeColor = Color.White,
                    Font = new Font("Meiryo UI", 8.5f), Cursor = Cursors.Hand, Tag = i
                };
                _btnExtColor[i].FlatAppearance.BorderSize = 1;
                _btnExtColor[i].FlatAppearance.BorderColor = Color.FromArgb(100, 100, 100);
                _btnExtColor[i].Click += BtnExtColor_Click;

                extControls.AddRange(new Control[] { _lblExtSlot[i], _txtExtPath[i], _btnExtBrowse[i], _txtExtName[i], _btnExtColor[i] });
            }
            _grpExternalApp.Controls.AddRange(extControls.ToArray());

            // ── アップデート確認グループ ──
            _grpUpdate = Grp("アップデート確認", x, curY, groupW, 65);
            curY += _grpUpdate.Height + 10;
            _chkCheckUpdate = new CheckBox
            {
                Text = "起動時にBOOTHバージョンアップ確認",
                Location = new Point(10, 30), AutoSize = true,
                ForeColor = Color.FromArgb(220, 220, 220), Font = new Font("Meiryo UI", 9f)
            };
            _btnCheckUpdateNow = new Button
            {
                Text = "確認", Location = new Point(468, 25), Width = 100, Height = 30,
                FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(70, 70, 70),
                ForeColor = Color.White, Font = new Font("Meiryo UI", 8.5f),
                Cursor = Cursors.Hand
            };
            _btnCheckUpdateNow.FlatAppearance.BorderSize = 0;
            _btnCheckUpdateNow.Click += BtnCheckUpdateNow_Click;
            _grpUpdate.Controls.AddRange(new Control[] { _chkCheckUpdate, _btnCheckUpdateNow });

            // ── OK / キャンセル ──
            _btnOk = new Button
            {
                Text = "OK", Location = new Point(400, curY), Width = 88, Height = 30,
                FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(40, 100, 180),
                ForeColor = Color.White, Font = new Font("Meiryo UI", 9f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            _btnOk.FlatAppearance.BorderSize = 0;
            _btnOk.Click += BtnOk_Click;

            _btnCancel = new Button
            {
                Text = "キャンセル", Location = new Point(496, curY), Width = 96, Height = 30,
                FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(70, 70, 70),
                ForeColor = Color.White, Font = new Font("Meiryo UI", 9f),
                Cursor = Cursors.Hand
            };
            _btnCancel.FlatAppearance.BorderSize = 0;
            _btnCancel.Click += BtnCancel_Click;

            Size = new Size(620, curY + 30 + 70);
            Controls.AddRange(new Control[] {
                _grpDest, _grpFileName, _grpWork, _grpExternalApp,
                _grpUpdate, _btnOk, _btnCancel
            });
        }

        // ---------- ヘルパー ----------
        private GroupBox Grp(string text, int x, int y, int w, int h)
        {
            // This and the helpers below give controls the shared dark-theme colours and Meiryo UI
            // font, so each caller supplies only text and position.
            return new GroupBox
            {
                Text = text,
                Location = new Point(x, y),
                Size = new Size(w, h),
                ForeColor = Color.FromArgb(180, 180, 180),
                Font = new Font("Meiryo UI", 9f)
            };
        }

        private RadioButton Rad(string text, int x, int y)
        {
            return new RadioButton
            {
                Text = text,
                Location = new Point(x, y),
                AutoSize = true,
                ForeColor = Color.FromArgb(220, 220, 220),
                Font = new Font("Meiryo UI", 9f)
            };
        }

        private Label Lbl(string text, int x, int y)
        {
            return new Label
            {
                Text = text,
                Location = new Point(x, y),
                AutoSize = true,
                ForeColor = Color.FromArgb(170, 170, 170),
                Font = new Font("Meiryo UI", 8.5f)
            };
        }

        /// <summary>
        /// Boxes made here are editable. The path boxes built inline are ReadOnly instead, so they
        /// change only through the browse dialogs.
        /// </summary>
        private TextBox Txt(int x, int y, int w)
        {
            return new TextBox
            {
                Location = new Point(x, y),
                Width = w,
                BackColor = Color.FromArgb(60, 60, 60),
                ForeColor = Color.White,
                Font = new Font("Meiryo UI", 9f)
            };
        }
    }
}
