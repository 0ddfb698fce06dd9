/*
 * Exercises the settings dialog end to end. Values typed into its private controls are stored on
 * OK, written to settings.xml and read back by rerunning the AppSettings static constructor. It
 * also checks that Cancel leaves both the file and the in-memory values unchanged, and that a
 * blank folder word in sibling mode keeps the dialog open. Defaults for missing keys and a
 * malformed file are checked too. Controls are reached by field name through TestBase.Field, so
 * renaming a field in SettingsForm breaks these tests.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using ManualMosaicRetake;
using Xunit;

namespace ManualMosaicRetake.Tests
{
    // ジョブ13：設定画面 → AppSettings → settings.xml → 次回起動時
    public class SettingsTests : TestBase
    {
        [Fact]
        public void OkStoresEveryValueAndCancelChangesNothing()
        {
            using (var form = Open(null))
            {
                // The dialog opened by the settings button is modal, so its fields are filled
                // inside the Answer callback that the timer runs while it is shown.
                Answer(() => Click(form, "設定"), dlg =>
                {
                    Field<RadioButton>(dlg, "_radSub").Checked = true;
                    // The spaces around the suffix are expected to be trimmed on store, as the
                    // later check for "_sub" shows.
                    Field<TextBox>(dlg, "_txtSubFolderSuffix").Text = " _sub ";
                    Field<RadioButton>(dlg, "_radNameSuffix").Checked = true;
                    Field<TextBox>(dlg, "_txtFileSuffix").Text = "_m";
                    Field<TextBox>(dlg, "_txtWorkFolder").Text = Dir;
                    Field<TextBox[]>(dlg, "_txtExtPath")[0].Text = "/bin/true";
                    // A blank name is expected to fall back to app 1's default name, as the check
                    // after the reload shows.
                    Field<TextBox[]>(dlg, "_txtExtName")[0].Text = " ";
                    Field<Button[]>(dlg, "_btnExtColor")[0].BackColor = Color.Green;
                    Field<CheckBox>(dlg, "_chkCheckUpdate").Checked = false;
                    Click(dlg, "OK");
                });
                // 外部アプリのボタンは新しい設定で作り直される
                Assert.Equal(Color.Green.ToArgb(), Btn(form, "外部アプリ1").BackColor.ToArgb());
            }

            ReloadSettings();   // 次回起動時と同じく settings.xml から読む
            Assert.Equal(SaveDestMode.SubFolder, AppSettings.SaveDest);
            Assert.Equal("_sub", AppSettings.SubFolderSuffix);
            Assert.Equal(SaveNameMode.AppendSuffix, AppSettings.SaveName);
            Assert.Equal("_m", AppSettings.FileSuffix);
            Assert.Equal(Dir, AppSettings.WorkFolder);
            Assert.Equal("/bin/true", AppSettings.ExternalApp1Path);
            Assert.Equal("外部アプリ1", AppSettings.ExternalApp1Name);
            Assert.Equal(Color.Green.ToArgb(), AppSettings.ExternalApp1Color);
            Assert.False(AppSettings.CheckUpdateOnStartup);

            // The raw file text is kept so the cancel path is checked against the file itself, not
            // only through AppSettings.
            var before = File.ReadAllText(SettingsPath);
            using (var dlg = new SettingsForm())
            {
                dlg.Show();
                // The dialog opens filled with the stored values, shown here by the trimmed
                // subfolder suffix.
                Assert.Equal("_sub", Field<TextBox>(dlg, "_txtSubFolderSuffix").Text);
                Field<TextBox>(dlg, "_txtFileSuffix").Text = "_other";
                Click(dlg, "キャンセル");
            }
            Assert.Equal(before, File.ReadAllText(SettingsPath));
            Assert.Equal("_m", AppSettings.FileSuffix);
        }

        /// <summary>
        /// Sibling mode with a folder word of only spaces must show a message, answered with its
        /// OK, and keep the dialog visible. No settings file is written; TestBase deleted it before
        /// the test.
        /// </summary>
        [Fact]
        public void SiblingModeWithEmptyFolderWordKeepsDialogOpen()
        {
            using (var dlg = new SettingsForm())
            {
                dlg.Show();
                Field<RadioButton>(dlg, "_radSibling").Checked = true;
                Field<TextBox>(dlg, "_txtFolderSuffix").Text = "  ";
                Answer(() => Click(dlg, "OK"), Press("OK"));
                Assert.True(dlg.Visible);
            }
            Assert.False(File.Exists(SettingsPath));
        }

        [Fact]
        public void MissingKeysAndUnreadableFileGiveDefaults()
        {
            // These checks run on the state TestBase sets up, with no settings file at all.
            Assert.Equal(SaveDestMode.SiblingFolder, AppSettings.SaveDest);
            Assert.Equal("_mosaic", AppSettings.FolderSuffix);
            Assert.Equal("外部アプリ3", AppSettings.ExternalApp3Name);
            Assert.Equal(Color.FromArgb(70, 70, 70).ToArgb(), AppSettings.ExternalApp3Color);
            Assert.True(AppSettings.CheckUpdateOnStartup);

            // A file with only two keys uses those two and leaves FolderSuffix at its default.
            File.WriteAllText(SettingsPath, "<Settings><FileSuffix>_p</FileSuffix><SaveDest>SameFolder</SaveDest></Settings>");
            ReloadSettings();
            Assert.Equal("_p", AppSettings.FileSuffix);
            Assert.Equal(SaveDestMode.SameFolder, AppSettings.SaveDest);
            Assert.Equal("_mosaic", AppSettings.FolderSuffix);

            // Truncated XML sends every value back to the defaults, including the two keys the
            // previous file had set.
            File.WriteAllText(SettingsPath, "<Settings><FileSuffix>");
            ReloadSettings();
            Assert.Equal("_mosaic", AppSettings.FileSuffix);
            Assert.Equal(SaveDestMode.SiblingFolder, AppSettings.SaveDest);
        }
    }
}
