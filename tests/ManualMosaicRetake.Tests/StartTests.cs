/*
 * Checks how the main form starts. Opened on an image, it lists the supported images of that
 * folder in order, selects and shows the opened one, and the next and previous buttons move
 * through the list and stop at the ends. Without a file it shows no image, and a broken file
 * leaves the canvas empty after a message. The last test writes a WebP, loads it through
 * ImageCanvas and saves it again with the WebP class, comparing colours within a tolerance.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ManualMosaicRetake;
using Xunit;

namespace ManualMosaicRetake.Tests
{
    // ジョブ1・2：起動・フォルダの画像一覧・前へ/次へ・WebP
    public class StartTests : TestBase
    {
        [Fact]
        public void StartWithImageListsFolderAndOpensIt()
        {
            Noise("a.jpg", 40, 30);   // libgdiplus の JPEG は解像度 0 で読まれる
            var b = Solid("B.PNG", Color.Red, 50, 20);
            Solid("c.webp", Color.Blue, 60, 10);
            // A non-image file in the same folder, which the list must leave out.
            File.WriteAllText(Path.Combine(Dir, "notes.txt"), "x");

            using (var form = Open(b))
            {
                var list = Find<ListBox>(form);
                // Names sort regardless of case, so B.PNG falls between a.jpg and c.webp, and
                // notes.txt is absent.
                Assert.Equal(new[] { "a.jpg", "B.PNG", "c.webp" }, list.Items.Cast<string>());
                Assert.Equal(1, list.SelectedIndex);
                // The widths 40, 50 and 60 tell which of the three images is currently shown.
                Assert.Equal(50, Canvas(form).GetCurrentBitmap().Width);
                Assert.Contains("B.PNG", form.Text);

                Click(form, "次へ ▶");
                Assert.Equal(60, Canvas(form).GetCurrentBitmap().Width);
                Click(form, "次へ ▶");   // 末尾ではそのまま
                Assert.Equal(2, list.SelectedIndex);
                Click(form, "◀ 前へ");
                Assert.Equal(50, Canvas(form).GetCurrentBitmap().Width);
                Answer(() => Click(form, "◀ 前へ"), dlg => dlg.Close());   // 読めなければ出るメッセージで止まらないように
                // The null-conditional turns a missing bitmap into a failed equality instead of an
                // exception.
                Assert.Equal(40, Canvas(form).GetCurrentBitmap()?.Width);
            }
        }

        [Fact]
        public void StartWithoutImageShowsPlaceholder()
        {
            using (var form = Open(null))
            {
                Assert.False(Canvas(form).HasImage);
                Assert.Equal("ManualMosaicRetake", form.Text);
            }
        }

        [Fact]
        public void BrokenFileGivesMessageAndEmptyCanvas()
        {
            var ok = Solid("a.png", Color.Red);
            File.WriteAllText(Path.Combine(Dir, "b.png"), "not an image");
            using (var form = Open(ok))
            {
                // 読めない画像を直接読み込んでも、破棄した前の画像は残らない
                var c = Canvas(form);
                Assert.ThrowsAny<Exception>(() => c.LoadImage(Path.Combine(Dir, "b.png")));
                Assert.False(c.HasImage);

                string message = null;
                // Moving to b.png with the next button shows a modal message. Its text is taken
                // from a label if the dialog has one, otherwise from its title, and the dialog is
                // closed so the click returns.
                Answer(() => Click(form, "次へ ▶"), dlg => { message = Find<Label>(dlg)?.Text ?? dlg.Text; dlg.Close(); });
                Assert.NotNull(message);
                Assert.False(Canvas(form).HasImage);
            }
        }

        [Fact]
        public void WebPOpensThroughCanvasAndSavesAgain()
        {
            var path = Path.Combine(Dir, "w.webp");
            using (var bmp = new Bitmap(64, 32))
            {
                using (var g = Graphics.FromImage(bmp))
                {
                    // Left half dark red and right half blue, so pixels (8,16) and (56,16) test
                    // each half on its own.
                    g.Clear(Color.FromArgb(200, 30, 30));
                    g.FillRectangle(Brushes.Blue, 32, 0, 32, 32);
                }
                new WebP().Save(bmp, path, 100);
            }

            var canvas = new ImageCanvas();
            canvas.LoadImage(path);
            var img = canvas.GetCurrentBitmap();
            Assert.Equal(new Size(64, 32), img.Size);
            AssertNear(Color.FromArgb(200, 30, 30), img.GetPixel(8, 16));
            AssertNear(Color.Blue, img.GetPixel(56, 16));

            var again = Path.Combine(Dir, "again.webp");
            new WebP().Save(img, again);
            using (var decoded = new WebP().Decode(File.ReadAllBytes(again)))
                AssertNear(Color.Blue, decoded.GetPixel(56, 16));
        }

        /// <summary>
        /// Each channel may differ by up to 12 either way; for an expected red of 200, values 188
        /// to 212 pass.
        /// </summary>
        static void AssertNear(Color expected, Color actual)
        {
            Assert.InRange(actual.R, expected.R - 12, expected.R + 12);
            Assert.InRange(actual.G, expected.G - 12, expected.G + 12);
            Assert.InRange(actual.B, expected.B - 12, expected.B + 12);
        }
    }
}
