/*
 * xUnit tests that open image files in a MainForm and drive its ImageCanvas through the TestBase
 * helpers. They cover each drawing mode under rectangle, freehand and brush selection, and also
 * undo, reset, Escape, unloading, zoom and pan, the original-image button and the unsaved-changes
 * prompts. Most checks compare the canvas bitmap with the source file. Inside the stroke it must
 * change in the expected way, and AssertUnchangedOutside requires every pixel outside a given
 * rectangle to be identical to the source.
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
    // ジョブ3〜10・16：メイン画面のキャンバスでの各モード・元に戻す・表示・原画比較・未保存確認
    public class EditTests : TestBase
    {
        /// <summary>
        /// The drag covers 20..80 by 20..60. With Right and Bottom exclusive, this rectangle spans
        /// x 19..80 and y 19..60, one pixel beyond the drag on each side.
        /// </summary>
        static readonly Rectangle Around = new Rectangle(19, 19, 62, 42);   // (20,20)-(80,60) のドラッグ＋端数
        static readonly PointF[] RectDrag = { new PointF(20, 20), new PointF(50, 40), new PointF(80, 60) };

        [Fact]
        public void MosaicRectFreeAndBrush()
        {
            var path = Noise("n.png");
            using (var orig = new Bitmap(path))
            using (var form = Open(path))
            {
                var c = Canvas(form);
                Drag(c, RectDrag);
                // ブロック 32..47 は選択の内側にあり一色になる
                Assert.Equal(Px(c, 33, 33), Px(c, 46, 46));
                Assert.NotEqual(orig.GetPixel(33, 33), Px(c, 33, 33));
                AssertUnchangedOutside(orig, c, Around);
                c.Undo();

                Mode(form, "自由選択");
                Drag(c, Circle(60, 45, 30, 0.5f));   // 閉じていない線
                // The open stroke must leave no undo entry, showing that nothing was applied.
                Assert.False(c.CanUndo);
                Drag(c, Circle(60, 45, 30));
                Assert.NotEqual(orig.GetPixel(60, 45), Px(c, 60, 45));
                // The closed circle of radius 30 around (60,45) spans x 30..90 and y 15..75; the
                // rectangle adds a one-pixel margin.
                AssertUnchangedOutside(orig, c, new Rectangle(29, 14, 62, 62));
                c.Undo();

                Mode(form, "ブラシ");
                Num(form, "ブロック").Value = 8;
                Drag(c, new PointF(20, 45), new PointF(100, 45));
                // With block size 8, (56,40) and (63,47) fall in the block 56..63 by 40..47, while
                // (64,40) begins the next block and must differ.
                Assert.Equal(Px(c, 56, 40), Px(c, 63, 47));
                Assert.NotEqual(Px(c, 56, 40), Px(c, 64, 40));
                // Outside rows 24..65, the brush stroke along y 45 must leave the image untouched.
                AssertUnchangedOutside(orig, c, new Rectangle(0, 24, 120, 42));
            }
        }

        [Fact]
        public void BlurRectFreeAndBrush()
        {
            var path = Noise("n.png");
            using (var orig = new Bitmap(path))
            using (var form = Open(path))
            {
                var c = Canvas(form);
                Mode(form, "ぼかし");
                Drag(c, RectDrag);
                // The checked area x 30..69, y 28..51 lies inside the drag by 10 pixels left and
                // right and 8 pixels top and bottom.
                AssertSmoother(orig, c, new Rectangle(30, 28, 40, 24));
                AssertUnchangedOutside(orig, c, Around);
                c.Undo();

                Mode(form, "自由選択");
                Drag(c, Circle(60, 45, 30));
                AssertSmoother(orig, c, new Rectangle(50, 35, 20, 20));
                AssertUnchangedOutside(orig, c, new Rectangle(29, 14, 62, 62));
                c.Undo();

                Mode(form, "ブラシ");
                Num(form, "ぼかしブラシ").Value = 20;
                Drag(c, new PointF(20, 45), new PointF(100, 45));
                // Rows 42..47 around the stroke must be smoothed, and rows 33..56 bound everything
                // the 20-pixel blur brush may touch.
                AssertSmoother(orig, c, new Rectangle(30, 42, 60, 6));
                AssertUnchangedOutside(orig, c, new Rectangle(0, 33, 120, 24));
            }

            // 黒白の境目をまたぐブラシ：左から右へ明るくなる一方（端数の揺れ2段まで）
            using (var form = Open(Solid("w.png", Color.White)))
            {
                var c = Canvas(form);
                Mode(form, "黒塗り潰し");
                // Blackens x 0..60 so that the later horizontal blur stroke crosses from black
                // into white.
                Drag(c, new PointF(0, 0), new PointF(60, 90));
                Mode(form, "ぼかし");
                Mode(form, "ブラシ");
                Num(form, "ぼかしブラシ").Value = 20;
                Drag(c, new PointF(20, 45), new PointF(100, 45));
                // Red may fall by at most 2 from one column to the next: 100 then 98 passes, 100
                // then 97 fails.
                Assert.All(Enumerable.Range(1, 119), x => Assert.True(Px(c, x, 45).R + 2 >= Px(c, x - 1, 45).R, $"x={x}"));
            }
        }

        [Fact]
        public void WhiteAndBlackFill()
        {
            var path = Noise("n.png");
            using (var orig = new Bitmap(path))
            using (var form = Open(path))
            {
                var c = Canvas(form);
                Mode(form, "白塗り潰し");
                Drag(c, RectDrag);
                // (21,21) and (78,58) lie just inside the corners of the 20..80 by 20..60 drag.
                Assert.Equal(Color.White.ToArgb(), Px(c, 21, 21).ToArgb());
                Assert.Equal(Color.White.ToArgb(), Px(c, 78, 58).ToArgb());
                AssertUnchangedOutside(orig, c, Around);

                Mode(form, "黒塗り潰し");
                Mode(form, "自由選択");
                Drag(c, Circle(60, 45, 20));
                Assert.Equal(Color.Black.ToArgb(), Px(c, 60, 45).ToArgb());
                // The earlier white fill must survive the later black circle, which stays within
                // 20 pixels of (60,45).
                Assert.Equal(Color.White.ToArgb(), Px(c, 21, 21).ToArgb());

                Mode(form, "ブラシ");
                Num(form, "ブラシ").Value = 10;
                Drag(c, new PointF(10, 80), new PointF(30, 80));
                Assert.Equal(Color.Black.ToArgb(), Px(c, 20, 80).ToArgb());
                // (20,88) lies 8 pixels below the size-10 stroke and must keep its source color.
                Assert.Equal(orig.GetPixel(20, 88), Px(c, 20, 88));
            }
        }

        [Fact]
        public void WhiteAndBlackBand()
        {
            var path = Noise("n.png");
            using (var orig = new Bitmap(path))
            using (var form = Open(path))
            {
                var c = Canvas(form);
                Mode(form, "白帯");
                Drag(c, new PointF(10, 45), new PointF(60, 45), new PointF(110, 45));
                Assert.Equal(Color.White.ToArgb(), Px(c, 60, 37).ToArgb());
                Assert.Equal(Color.White.ToArgb(), Px(c, 60, 53).ToArgb());
                // The white band along y 45 must reach (60,37) and (60,53), 8 pixels on each side,
                // and change nothing outside x 8..111, y 33..56.
                AssertUnchangedOutside(orig, c, new Rectangle(8, 33, 104, 24));

                Mode(form, "黒帯");
                Num(form, "帯幅").Value = 6;
                Drag(c, new PointF(30, 5), new PointF(30, 85));
                Assert.Equal(Color.Black.ToArgb(), Px(c, 30, 20).ToArgb());
                // A 6-wide black band at x 30 must leave x 36 unchanged.
                Assert.Equal(orig.GetPixel(36, 20), Px(c, 36, 20));

                // 短すぎる帯（クリック）は何もしない
                c.Reset();
                Drag(c, new PointF(60, 20), new PointF(60.5f, 20));
                Assert.False(c.CanUndo);
            }
        }

        [Fact]
        public void MoleAndMoleRemove()
        {
            var gray = Color.FromArgb(128, 128, 128);
            using (var form = Open(Solid("g.png", gray)))
            {
                var c = Canvas(form);
                Mode(form, "●");
                Drag(c, new PointF(60, 45));
                // A dot on mid-gray 128 must be 26 at its centre yet leave (60,50), 5 pixels
                // below, gray.
                Assert.Equal(Color.FromArgb(26, 26, 26).ToArgb(), Px(c, 60, 45).ToArgb());
                Assert.Equal(gray.ToArgb(), Px(c, 60, 50).ToArgb());

                Mode(form, "●除去");
                Num(form, "ブラシ").Value = 14;
                Drag(c, new PointF(60, 45));
                // The remove brush at size 14 must restore exactly the surrounding gray.
                Assert.Equal(gray.ToArgb(), Px(c, 60, 45).ToArgb());
            }
        }

        [Fact]
        public void UndoResetCancelSelectionAndUnload()
        {
            var path = Noise("n.png");
            using (var orig = new Bitmap(path))
            using (var form = Open(path))
            {
                var c = Canvas(form);
                var undo = Btn(form, "元に戻す");
                // Undo starts disabled and becomes enabled through the UndoStateChanged wiring
                // after the first edit.
                Assert.False(undo.Enabled);
                Mode(form, "白塗り潰し");
                Drag(c, new PointF(10, 10), new PointF(30, 30));
                Drag(c, new PointF(60, 60), new PointF(80, 80));
                Assert.True(undo.Enabled);

                Click(form, "元に戻す");
                // Undo removes only the second fill: (70,70) returns to the source while (20,20)
                // stays white. Reset then restores (20,20) and disables undo.
                Assert.Equal(orig.GetPixel(70, 70), Px(c, 70, 70));
                Assert.Equal(Color.White.ToArgb(), Px(c, 20, 20).ToArgb());
                Click(form, "リセット");
                Assert.Equal(orig.GetPixel(20, 20), Px(c, 20, 20));
                Assert.False(undo.Enabled);

                // Esc で選択途中を捨てる
                Mouse(c, "OnMouseDown", MouseButtons.Left, new PointF(10, 10));
                Mouse(c, "OnMouseMove", MouseButtons.Left, new PointF(50, 50));
                // Escape is sent to the form's OnKeyDown, not to the canvas, so this checks the
                // form-level forwarding.
                Call(form, "OnKeyDown", new KeyEventArgs(Keys.Escape));
                Mouse(c, "OnMouseUp", MouseButtons.Left, new PointF(50, 50));
                Assert.False(c.CanUndo);
                Assert.Equal(orig.GetPixel(20, 20), Px(c, 20, 20));

                // 履歴が上限の20手を超えても、元に戻すのは直前の1手だけ
                Mode(form, "●");
                // 21 dots at x 5, 10, ..., 105 go past the 20-step history. One undo removes only
                // the dot at 105, and the dot at 100 stays.
                for (int i = 0; i < 21; i++) Drag(c, new PointF(5 + i * 5, 85));
                Click(form, "元に戻す");
                Assert.Equal(orig.GetPixel(105, 85), Px(c, 105, 85));
                Assert.Equal(Color.FromArgb(26, 26, 26).ToArgb(), Px(c, 100, 85).ToArgb());

                Answer(() => Click(form, "読み込み取消"), Press("Yes"));   // 編集が残っているので確認が出る
                Assert.False(c.HasImage);
                // After unloading, the list has no selection and the title is the bare program
                // name.
                Assert.Equal(-1, Find<ListBox>(form).SelectedIndex);
                Assert.Equal("ManualMosaicRetake", form.Text);
            }
        }

        [Fact]
        public void WheelZoomAtPointerPanAndZoomReset()
        {
            using (var form = Open(Noise("n.png")))
            {
                var c = Canvas(form);
                PointF anchor = new PointF(30, 30), other = new PointF(90, 70);
                PointF a0 = Ctrl(c, anchor), o0 = Ctrl(c, other);

                Mouse(c, "OnMouseWheel", MouseButtons.None, anchor, 120);
                AssertNear(a0, Ctrl(c, anchor));
                // One wheel notch of 120 keeps the point under the pointer fixed and stretches the
                // distance to another point by 1.14 to 1.16 times.
                Assert.InRange(Ctrl(c, other).X - a0.X, (o0.X - a0.X) * 1.14f, (o0.X - a0.X) * 1.16f);

                PointF o1 = Ctrl(c, other);
                Mouse(c, "OnMouseDown", MouseButtons.Right, other);
                // The right-button move is built to land 30 pixels right of and 20 below the
                // pressed point, so the image point must shift by (30,20).
                Call(c, "OnMouseMove", new MouseEventArgs(MouseButtons.Right, 0, (int)Math.Round(o1.X) + 30, (int)Math.Round(o1.Y) + 20, 0));
                Mouse(c, "OnMouseUp", MouseButtons.Right, other);
                AssertNear(new PointF(o1.X + 30, o1.Y + 20), Ctrl(c, other));

                Click(form, "ズームリセット");
                // Zoom reset must return the anchor to where it stood before the wheel.
                AssertNear(a0, Ctrl(c, anchor));
            }
        }

        [Fact]
        public void OriginalShowsWhileButtonHeld()
        {
            Solid("work/img.png", Color.Red);
            var opened = Solid("work_mosaic/img.png", Color.Blue);
            // In SameFolder mode, the original of work_mosaic/img.png (blue) is work/img.png
            // (red), which shows only while the button is held.
            AppSettings.SaveDest = SaveDestMode.SameFolder;   // 「work_mosaic」の原画は隣の「work」
            using (var form = Open(opened))
            {
                var c = Canvas(form);
                var btn = Btn(form, "原画");
                Mouse(btn, "OnMouseDown", MouseButtons.Left, new PointF(5, 5));
                Assert.Equal(Color.Red.ToArgb(), ShownCenter(c).ToArgb());
                Mouse(btn, "OnMouseUp", MouseButtons.Left, new PointF(5, 5));
                Assert.Equal(Color.Blue.ToArgb(), ShownCenter(c).ToArgb());
            }

            // 別フォルダ保存では開いたファイルそのものが原画
            AppSettings.SaveDest = SaveDestMode.SiblingFolder;
            using (var form = Open(opened))
            {
                var c = Canvas(form);
                Mode(form, "白塗り潰し");
                Drag(c, new PointF(0, 0), new PointF(120, 90));
                Mouse(Btn(form, "原画"), "OnMouseDown", MouseButtons.Left, new PointF(5, 5));
                // Even after the whole canvas is whitened, holding the button shows the opened
                // file's blue, so the original comes from the file and not from the edits.
                Assert.Equal(Color.Blue.ToArgb(), ShownCenter(c).ToArgb());
            }
        }

        [Fact]
        public void UnsavedEditIsMarkedAndAskedBeforeDiscard()
        {
            var first = Noise("a.png");
            Noise("b.png");
            using (var form = Open(first))
            {
                var c = Canvas(form);
                Mode(form, "●");
                Drag(c, new PointF(60, 45));
                Assert.StartsWith("* a.png", form.Text);

                // Answering No keeps index 0 selected and the edit in place.
                Answer(() => Click(form, "次へ ▶"), Press("No"));
                Assert.Equal(0, Find<ListBox>(form).SelectedIndex);
                Assert.True(c.CanUndo);

                Answer(() => form.Close(), Press("No"));
                Assert.True(form.Visible);

                // Yes moves to b.png, drops the unsaved marker and clears the undo history.
                Answer(() => Click(form, "次へ ▶"), Press("Yes"));
                Assert.Equal(1, Find<ListBox>(form).SelectedIndex);
                Assert.StartsWith("b.png", form.Text);
                Assert.False(c.CanUndo);
            }
        }

        // ---------- 判定 ----------
        static void AssertUnchangedOutside(Bitmap orig, ImageCanvas c, Rectangle changed)
        {
            // Compares every pixel of the source with the canvas bitmap and fails at the first
            // change outside changed.
            var bmp = c.GetCurrentBitmap();
            for (int y = 0; y < orig.Height; y++)
                for (int x = 0; x < orig.Width; x++)
                    if (!changed.Contains(x, y) && orig.GetPixel(x, y) != bmp.GetPixel(x, y))
                        Assert.Fail($"({x},{y}) が範囲外なのに変わった");
        }

        // 隣り合う画素の差の平均が元の 1/3 未満になる
        static void AssertSmoother(Bitmap orig, ImageCanvas c, Rectangle r)
        {
            Assert.True(Roughness(c.GetCurrentBitmap(), r) < Roughness(orig, r) / 3);
        }

        /// <summary>
        /// Mean absolute green difference between horizontal neighbours; a 40 by 24 rectangle gives
        /// 39 × 24 = 936 pairs.
        /// </summary>
        static double Roughness(Bitmap bmp, Rectangle r)
        {
            double sum = 0;
            for (int y = r.Top; y < r.Bottom; y++)
                for (int x = r.Left; x < r.Right - 1; x++)
                    sum += Math.Abs(bmp.GetPixel(x, y).G - bmp.GetPixel(x + 1, y).G);
            return sum / (r.Height * (r.Width - 1));
        }

        static void AssertNear(PointF expected, PointF actual)
        {
            // Allows 1.5 pixels of error on each axis.
            Assert.InRange(actual.X, expected.X - 1.5f, expected.X + 1.5f);
            Assert.InRange(actual.Y, expected.Y - 1.5f, expected.Y + 1.5f);
        }

        // キャンバスが今描いている画像の中央の色
        static Color ShownCenter(ImageCanvas c)
        {
            // Paints the canvas into an offscreen bitmap of its own size by calling OnPaint, then
            // reads the middle pixel.
            using (var bmp = new Bitmap(c.Width, c.Height))
            using (var g = Graphics.FromImage(bmp))
            {
                Call(c, "OnPaint", new PaintEventArgs(g, c.ClientRectangle));
                return bmp.GetPixel(c.Width / 2, c.Height / 2);
            }
        }
    }
}
