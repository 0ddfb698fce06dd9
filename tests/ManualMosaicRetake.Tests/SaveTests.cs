/*
 * Drives the main form through edit-and-save flows and checks the files that land on disk. It
 * covers where the saved image goes for each destination and naming setting, and that a WebP save
 * decodes and a reset returns to the saved state. It also covers how copying to the _failed folder
 * handles a name clash, and that an external-app button hands the image path to a program. Each
 * test sets the static AppSettings first and then opens the form through the TestBase helpers,
 * with every path under the per-test temporary Dir.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ManualMosaicRetake;
using Xunit;

namespace ManualMosaicRetake.Tests
{
    // ジョブ11・12・14：保存先の規則・WebP 保存・_failed へのコピー・外部アプリ
    public class SaveTests : TestBase
    {
        /// <summary>
        /// Each row gives destination mode, name mode, subfolder suffix and the expected saved path
        /// relative to Dir. For photos/a.png, SiblingFolder gives photos_mosaic, the folder name
        /// plus the default _mosaic suffix. SubFolder with an empty subfolder suffix nests
        /// photos/photos, and SameFolder with AppendSuffix still expects plain a.png.
        /// </summary>
        [Theory]
        [InlineData(SaveDestMode.SiblingFolder, SaveNameMode.SameName, "", "photos_mosaic/a.png")]
        [InlineData(SaveDestMode.SiblingFolder, SaveNameMode.AppendSuffix, "", "photos_mosaic/a_x.png")]
        [InlineData(SaveDestMode.SubFolder, SaveNameMode.SameName, "", "photos/photos/a.png")]
        [InlineData(SaveDestMode.SameFolder, SaveNameMode.AppendSuffix, "", "photos/a.png")]
        public void SaveGoesWhereSettingsSay(SaveDestMode dest, SaveNameMode name, string subSuffix, string expected)
        {
            var path = Solid("photos/a.png", Color.Blue);
            AppSettings.SaveDest = dest;
            AppSettings.SaveName = name;
            // FileSuffix is "_x" in every row, so only the SiblingFolder plus AppendSuffix row
            // shows it in the expected name.
            AppSettings.FileSuffix = "_x";
            AppSettings.SubFolderSuffix = subSuffix;
            using (var form = Open(path))
            {
                // White fill over a drag from (10,10) to (40,40) makes pixel (20,20) white while
                // (60,60) stays blue, which the checks on the saved file rely on.
                Mode(form, "白塗り潰し");
                Drag(Canvas(form), new PointF(10, 10), new PointF(40, 40));
                Click(form, "保存");
                // After the save the title is expected to read exactly the file name followed by
                // the app name.
                Assert.Equal("a.png - ManualMosaicRetake", form.Text);
            }
            using (var saved = new Bitmap(Path.Combine(Dir, expected)))
            {
                Assert.Equal(Color.White.ToArgb(), saved.GetPixel(20, 20).ToArgb());
                Assert.Equal(Color.Blue.ToArgb(), saved.GetPixel(60, 60).ToArgb());
            }
            // In SameFolder mode the expected saved path is the source file itself, so only the
            // other modes can check that the source stayed blue.
            if (dest != SaveDestMode.SameFolder)
            {
                using (var orig = new Bitmap(path))
                    Assert.Equal(Color.Blue.ToArgb(), orig.GetPixel(20, 20).ToArgb());   // 元画像はそのまま
            }
        }

        /// <summary>
        /// Saves an edited WebP, paints black and then resets; the reset must bring back the saved
        /// white-filled image, not the original blue and not the black edit.
        /// </summary>
        [Fact]
        public void WebPSaveDecodesAndResetGoesToSavedState()
        {
            using (var form = Open(Solid("w/a.webp", Color.Blue)))
            {
                var c = Canvas(form);
                Mode(form, "白塗り潰し");
                Drag(c, new PointF(10, 10), new PointF(40, 40));
                Click(form, "保存");
                // No destination settings are changed, so the defaults put the file in the sibling
                // folder w_mosaic under the same name, decoded here with the WebP class.
                using (var saved = new WebP().Decode(File.ReadAllBytes(Path.Combine(Dir, "w_mosaic", "a.webp"))))
                    Assert.True(saved.GetPixel(20, 20).B > 240 && saved.GetPixel(20, 20).R > 240);

                Mode(form, "黒塗り潰し");
                Drag(c, new PointF(60, 60), new PointF(90, 80));
                Click(form, "リセット");
                Assert.Equal(Color.White.ToArgb(), Px(c, 20, 20).ToArgb());
                // A pixel inside the black drag that is not black shows the unsaved black edit was
                // dropped by the reset.
                Assert.NotEqual(Color.Black.ToArgb(), Px(c, 70, 70).ToArgb());
            }
        }

        /// <summary>
        /// The first click copies into an empty _failed folder without a prompt. The next two
        /// clicks meet a clash and are answered with the rename and cancel buttons, so only a.png
        /// and a_1.png exist. The status label names the last copy made.
        /// </summary>
        [Fact]
        public void CopyToFailedAsksOnNameClash()
        {
            var path = Noise("a.png");
            string failed = Path.Combine(Dir, "_failed");
            using (var form = Open(path))
            {
                Click(form, "失敗へ");
                Answer(() => Click(form, "失敗へ"), Press("別名で保存"));
                Answer(() => Click(form, "失敗へ"), Press("キャンセル"));
                Assert.Equal(new[] { "a.png", "a_1.png" }, Directory.GetFiles(failed).Select(Path.GetFileName).OrderBy(f => f));
                Assert.Contains("a_1.png", Find<Label>(form, l => l.Text.StartsWith("_failed")).Text);

                // Replacing the copy with text and then choosing overwrite shows the file really
                // is replaced with the source bytes and no third file appears.
                File.WriteAllText(Path.Combine(failed, "a.png"), "old");
                Answer(() => Click(form, "失敗へ"), Press("上書き"));
                Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(Path.Combine(failed, "a.png")));
                Assert.Equal(2, Directory.GetFiles(failed).Length);
            }
        }

        /// <summary>
        /// Writes a shell script that echoes its first argument into out.txt and sets it as
        /// external app 2. The image name contains a space, so the check shows the path reaches the
        /// program as one argument.
        /// </summary>
        [Fact]
        public void ExternalAppButtonRunsProgramWithImagePath()
        {
            var path = Noise("a b.png");
            var script = Path.Combine(Dir, "app.sh");
            var output = Path.Combine(Dir, "out.txt");
            File.WriteAllText(script, "#!/bin/sh\necho \"$1\" > \"" + output + "\"\n");
            // The script must be executable to be run directly, so this test needs sh and chmod on
            // the machine.
            Process.Start("chmod", "+x \"" + script + "\"").WaitForExit();
            AppSettings.ExternalApp2Path = script;
            AppSettings.ExternalApp2Name = "編集";
            AppSettings.ExternalApp2Color = Color.Red.ToArgb();

            using (var form = Open(path))
            {
                // Only app 2 is configured after the settings reset, so no button with app 1's
                // default name is expected.
                Assert.Null(Btn(form, "外部アプリ1"));
                var btn = Btn(form, "編集");
                Assert.Equal(Color.Red.ToArgb(), btn.BackColor.ToArgb());
                btn.PerformClick();
                // The program runs on its own, so the test polls up to 50 times at 100 ms for the
                // output file, then waits once more so the echo can finish writing.
                for (int i = 0; i < 50 && !File.Exists(output); i++) Thread.Sleep(100);
                Thread.Sleep(100);
                Assert.Equal(path, File.ReadAllText(output).Trim());
            }
        }
    }
}
