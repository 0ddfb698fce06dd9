/*
 * Static GDI+ routines that redact or retouch parts of a Bitmap in place. They draw grid-aligned
 * mosaic blocks over a rectangle, polygon or circular brush, solid fills, circles and bands, a
 * ring-sampled disk fill, and blurs. Mosaic routines clip a block grid anchored at multiples of
 * blockSize from the image origin, and fill each cell with a color from GetAverageColor, which
 * scales the cell down to one pixel. Blur routines lock the whole bitmap, copy its bytes into
 * managed arrays, filter them, and write back only pixels inside the rectangle, polygon region or
 * brush circle. Every call draws straight into the bitmap passed in, and the class keeps no state
 * between calls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace ManualMosaicRetake
{
    // ═══════════════════════════════════════════════════════
    // モザイク描画エンジン
    // ═══════════════════════════════════════════════════════
    public static class MosaicEngine
    {
        /// <summary>
        /// Clamps rect to the bitmap, then walks a block grid whose lines sit at multiples of
        /// blockSize measured from the image origin, so separate calls line up; blockSize must be
        /// positive because it divides. Example: rect starting at x=13 with blockSize 10 gives
        /// startX 10, and the first column of blocks is clipped to 13..20 so pixels outside rect
        /// stay unchanged.
        /// </summary>
        public static void ApplyRectMosaic(Bitmap bmp, Rectangle rect, int blockSize)
        {
            int x0 = Math.Max(0, rect.Left);
            int y0 = Math.Max(0, rect.Top);
            int x1 = Math.Min(bmp.Width, rect.Right);
            int y1 = Math.Min(bmp.Height, rect.Bottom);
            // An empty or fully off-image rectangle leaves the bitmap untouched.
            if (x1 <= x0 || y1 <= y0) return;

            int startX = (x0 / blockSize) * blockSize;
            int startY = (y0 / blockSize) * blockSize;

            using (var g = Graphics.FromImage(bmp))
            {
                g.InterpolationMode = InterpolationMode.NearestNeighbor;
                g.PixelOffsetMode   = PixelOffsetMode.Half;

                for (int by = startY; by < y1; by += blockSize)
                    for (int bx = startX; bx < x1; bx += blockSize)
                    {
                        int blockX = Math.Max(x0, bx);
                        int blockY = Math.Max(y0, by);
                        int blockX2 = Math.Min(x1, bx + blockSize);
                        int blockY2 = Math.Min(y1, by + blockSize);
                        // Clipping can leave an edge cell empty; skipping it avoids averaging a
                        // zero-size source area.
                        if (blockX2 <= blockX || blockY2 <= blockY) continue;

                        // Each cell is averaged from the bitmap as it stands; earlier cells do not
                        // overlap this one, so its own pixels are still unchanged when read.
                        var color = GetAverageColor(bmp,
                            blockX, blockY,
                            blockX2 - blockX,
                            blockY2 - blockY);
                        using (var b = new SolidBrush(color))
                            g.FillRectangle(b,
                                blockX, blockY,
                                blockX2 - blockX,
                                blockY2 - blockY);
                    }
            }
        }

        /// <summary>
        /// 投げ縄モザイク：ポリゴン形状に沿って平均色ブロックで埋める。
        /// </summary>
        public static void ApplyLassoMosaic(Bitmap bmp, List<PointF> points, int blockSize)
        {
            // Fewer than three points enclose no area, so nothing is drawn.
            if (points == null || points.Count < 3) return;

            float minX = float.MaxValue, minY = float.MaxValue;
            float maxX = float.MinValue, maxY = float.MinValue;
            foreach (var p in points)
            {
                if (p.X < minX) minX = p.X;
                if (p.X > maxX) maxX = p.X;
                if (p.Y < minY) minY = p.Y;
                if (p.Y > maxY) maxY = p.Y;
            }

            // The bounding box is truncated on the low side, rounded up on the high side, then
            // clamped to the image; points spanning x 12.7..40.2 give columns 12 up to 41
            // exclusive.
            int bboxX = Math.Max(0, (int)minX);
            int bboxY = Math.Max(0, (int)minY);
            int bboxX2 = Math.Min(bmp.Width, (int)Math.Ceiling(maxX));
            int bboxY2 = Math.Min(bmp.Height, (int)Math.Ceiling(maxY));
            if (bboxX2 <= bboxX || bboxY2 <= bboxY) return;

            using (var gp = new GraphicsPath())
            using (var g = Graphics.FromImage(bmp))
            {
                gp.AddPolygon(points.ToArray());
                // The region is built once from the polygon, tested for every cell, and disposed
                // after the loop.
                var polyRegion = new Region(gp);

                g.InterpolationMode = InterpolationMode.NearestNeighbor;
                g.PixelOffsetMode   = PixelOffsetMode.Half;

                int startX = (bboxX / blockSize) * blockSize;
                int startY = (bboxY / blockSize) * blockSize;

                for (int by = startY; by < bboxY2; by += blockSize)
                    for (int bx = startX; bx < bboxX2; bx += blockSize)
                    {
                        // A cell is taken only when the center of its full grid square lies inside
                        // the polygon, and then the whole cell, clipped only to the bounding box,
                        // is filled, so the mosaic edge follows the grid rather than the exact
                        // outline.
                        if (!polyRegion.IsVisible(bx + blockSize / 2f, by + blockSize / 2f))
                            continue;

                        int blockX  = Math.Max(bboxX, bx);
                        int blockY  = Math.Max(bboxY, by);
                        int blockX2 = Math.Min(bboxX2, bx + blockSize);
                        int blockY2 = Math.Min(bboxY2, by + blockSize);
                        if (blockX2 <= blockX || blockY2 <= blockY) continue;

                        var color = GetAverageColor(bmp,
                            blockX, blockY,
                            blockX2 - blockX,
                            blockY2 - blockY);
                        using (var b = new SolidBrush(color))
                            g.FillRectangle(b,
                                blockX, blockY,
                                blockX2 - blockX,
                                blockY2 - blockY);
                    }

                polyRegion.Dispose();
            }
        }
        /// <summary>
        /// Same clamping as the rectangle mosaic, followed by a single solid fill of the clipped
        /// area.
        /// </summary>
        public static void ApplyRectFill(Bitmap bmp, Rectangle rect, Color color)
        {
            int x0 = Math.Max(0, rect.Left);
            int y0 = Math.Max(0, rect.Top);
            int x1 = Math.Min(bmp.Width, rect.Right);
            int y1 = Math.Min(bmp.Height, rect.Bottom);
            if (x1 <= x0 || y1 <= y0) return;
            using (var g = Graphics.FromImage(bmp))
            using (var b = new SolidBrush(color))
                g.FillRectangle(b, x0, y0, x1 - x0, y1 - y0);
        }

        /// <summary>
        /// Fills the polygon directly with antialiased edges; drawing clips any part outside the
        /// bitmap.
        /// </summary>
        public static void ApplyLassoFill(Bitmap bmp, List<PointF> points, Color color)
        {
            if (points == null || points.Count < 3) return;
            using (var g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (var b = new SolidBrush(color))
                    g.FillPolygon(b, points.ToArray());
            }
        }

        /// <summary>
        /// Single-bitmap form: averages are taken from the same bitmap that is painted.
        /// </summary>
        public static void ApplyMosaicBrush(Bitmap bmp, PointF center, float radius, int blockSize)
        {
            ApplyMosaicBrush(bmp, bmp, center, radius, blockSize);
        }

        /// <summary>
        /// Paints mosaic cells whose grid-square center lies within radius of center, taking each
        /// cell's color from src and drawing it onto bmp, so the color comes from src's pixels
        /// rather than from what has already been painted on bmp. src must cover every cell that is
        /// clamped to bmp's size.
        /// </summary>
        public static void ApplyMosaicBrush(Bitmap bmp, Bitmap src, PointF center, float radius, int blockSize)
        {
            int bx0 = Math.Max(0, (int)(center.X - radius));
            int by0 = Math.Max(0, (int)(center.Y - radius));
            // The +1 makes the far bound include the pixel holding center+radius; center.X 50.4
            // with radius 10 gives columns 40 up to 61 exclusive.
            int bx1 = Math.Min(bmp.Width,  (int)(center.X + radius) + 1);
            int by1 = Math.Min(bmp.Height, (int)(center.Y + radius) + 1);
            if (bx1 <= bx0 || by1 <= by0) return;

            int startX = (bx0 / blockSize) * blockSize;
            int startY = (by0 / blockSize) * blockSize;
            float r2 = radius * radius;

            using (var g = Graphics.FromImage(bmp))
            {
                g.InterpolationMode = InterpolationMode.NearestNeighbor;
                g.PixelOffsetMode   = PixelOffsetMode.Half;

                for (int by = startY; by < by1; by += blockSize)
                    for (int bx = startX; bx < bx1; bx += blockSize)
                    {
                        float cx = bx + blockSize / 2f;
                        float cy = by + blockSize / 2f;
                        float dx = cx - center.X;
                        float dy = cy - center.Y;
                        // The test uses the center of the unclipped grid square, so a cell is
                        // painted whole or not at all. With center (50,50), radius 12 and
                        // blockSize 10, the square at (30,40) has center (35,45), about 15.8 away,
                        // and is skipped, while the square at (40,40) has center (45,45), about 7
                        // away, and is painted.
                        if (dx * dx + dy * dy > r2) continue;

                        // The painted cell is clipped only to the image, not to the brush's
                        // bounding box, so it may extend past center ± radius.
                        int x = Math.Max(0, bx);
                        int y = Math.Max(0, by);
                        int x2 = Math.Min(bmp.Width,  bx + blockSize);
                        int y2 = Math.Min(bmp.Height, by + blockSize);
                        if (x2 <= x || y2 <= y) continue;

                        var color = GetAverageColor(src, x, y, x2 - x, y2 - y);
                        using (var b = new SolidBrush(color))
                            g.FillRectangle(b, x, y, x2 - x, y2 - y);
                    }
            }
        }

        /// <summary>
        /// ●（ほくろ）：固定色（26,26,26）の円ブラシで塗る。
        /// </summary>
        public static void ApplyMole(Bitmap bmp, PointF center, float radius)
        {
            ApplyColorBrush(bmp, center, radius, Color.FromArgb(26, 26, 26));
        }

        /// <summary>
        /// 単色の円ブラシ（アンチエイリアス付き）
        /// </summary>
        public static void ApplyColorBrush(Bitmap bmp, PointF center, float radius, Color color)
        {
            // The ellipse's bounding square is center ± radius, so radius is the circle's radius
            // in pixels.
            using (var g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (var b = new SolidBrush(color))
                    g.FillEllipse(b, center.X - radius, center.Y - radius, radius * 2, radius * 2);
            }
        }

        /// <summary>
        /// 白帯／黒帯：Graphics.DrawLineで端の平らな帯を描画する
        /// </summary>
        public static void ApplyBand(Bitmap bmp, PointF start, PointF end, float width, Color color)
        {
            using (var g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (var pen = new Pen(color, width))
                {
                    // Flat caps end the band exactly at start and end; the width spreads half on
                    // each side of the line.
                    pen.StartCap = LineCap.Flat;
                    pen.EndCap = LineCap.Flat;
                    g.DrawLine(pen, start, end);
                }
            }
        }

        /// <summary>
        /// ほくろ削除ブラシ：黒で丸抜きせず周辺肌色で馴染ませる（Inpainting近似）
        /// </summary>
        public static void ApplyMoleRemove(Bitmap bmp, PointF center, float radius)
        {
            // 周辺サンプルを取って平均色で塗る（円より少し広めにサンプリングしてエッジを馴染ませる）
            int sampleMargin = (int)(radius * 1.5f);
            // The center is truncated to whole pixels only to place the sampling square; distances
            // below still use the fractional center.
            int cx = (int)center.X, cy = (int)center.Y;

            // 周辺リング部分から色サンプリング
            long sr = 0, sg = 0, sb = 0;
            int cnt = 0;
            int bx0 = Math.Max(0, cx - sampleMargin), by0 = Math.Max(0, cy - sampleMargin);
            // Upper bounds are inclusive here (Width - 1, Height - 1), matching the <= loops.
            int bx1 = Math.Min(bmp.Width - 1, cx + sampleMargin);
            int by1 = Math.Min(bmp.Height - 1, cy + sampleMargin);

            for (int sy = by0; sy <= by1; sy++)
                for (int sx = bx0; sx <= bx1; sx++)
                {
                    float dx = sx - center.X, dy = sy - center.Y;
                    float dist = (float)Math.Sqrt(dx * dx + dy * dy);
                    // リング状（radius外側〜radius*1.5の範囲）でサンプリング
                    if (dist < radius || dist > radius * 1.5f) continue;
                    var px = bmp.GetPixel(sx, sy);
                    sr += px.R; sg += px.G; sb += px.B; cnt++;
                }

            // When no pixel of the ring lies on the image, the bitmap is left unchanged.
            if (cnt == 0) return;
            // Integer division truncates each channel mean; the three-argument FromArgb gives an
            // opaque color, and the alpha of sampled pixels is ignored.
            Color fillColor = Color.FromArgb((int)(sr / cnt), (int)(sg / cnt), (int)(sb / cnt));

            using (var g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (var path = new GraphicsPath())
                {
                    path.AddEllipse(center.X - radius, center.Y - radius, radius * 2, radius * 2);
                    using (var pb = new PathGradientBrush(path))
                    {
                        pb.CenterColor = fillColor;
                        // With the same color at center and surround, the gradient brush yields
                        // one color over the whole disk, so the result is a solid disk of the ring
                        // average with antialiased edges; FocusScales has no visible effect while
                        // the two colors match.
                        pb.SurroundColors = new Color[] { fillColor };
                        pb.FocusScales = new PointF(0.6f, 0.6f);
                        g.FillEllipse(pb, center.X - radius, center.Y - radius, radius * 2, radius * 2);
                    }
                }
            }
        }

        /// <summary>
        /// Bounding box as in the lasso mosaic; a radius below 1 returns early. The polygon region
        /// makes ApplyGaussianBlur filter the whole box but keep only pixels inside the outline.
        /// </summary>
        public static void ApplyLassoBlur(Bitmap bmp, List<PointF> points, int radius)
        {
            if (points == null || points.Count < 3 || radius < 1) return;
            float minX = float.MaxValue, minY = float.MaxValue;
            float maxX = float.MinValue, maxY = float.MinValue;
            foreach (var p in points)
            {
                if (p.X < minX) minX = p.X;
                if (p.X > maxX) maxX = p.X;
                if (p.Y < minY) minY = p.Y;
                if (p.Y > maxY) maxY = p.Y;
            }
            int x0 = Math.Max(0, (int)minX), y0 = Math.Max(0, (int)minY);
            int x1 = Math.Min(bmp.Width, (int)Math.Ceiling(maxX));
            int y1 = Math.Min(bmp.Height, (int)Math.Ceiling(maxY));
            if (x1 <= x0 || y1 <= y0) return;

            using (var gp = new GraphicsPath())
            {
                gp.AddPolygon(points.ToArray());
                var region = new Region(gp);
                ApplyGaussianBlur(bmp, x0, y0, x1 - x0, y1 - y0, radius, region);
                region.Dispose();
            }
        }
        /// <summary>
        /// The blur reads neighbors outside the rectangle, clamped at the image edge, but writes
        /// only inside it.
        /// </summary>
        public static void ApplyRectBlur(Bitmap bmp, Rectangle rect, int radius)
        {
            int x0 = Math.Max(0, rect.Left), y0 = Math.Max(0, rect.Top);
            int x1 = Math.Min(bmp.Width, rect.Right), y1 = Math.Min(bmp.Height, rect.Bottom);
            if (x1 <= x0 || y1 <= y0 || radius < 1) return;
            ApplyGaussianBlur(bmp, x0, y0, x1 - x0, y1 - y0, radius, null);
        }

        /// <summary>
        /// Blurs a padded square around the brush with repeated box passes, then writes the result
        /// back only for pixels whose position lies within brushRadius of center.
        /// </summary>
        public static void ApplyBlurBrush(Bitmap bmp, PointF center, float brushRadius, int blurRadius)
        {
            // 近似ガウシアンブラー：3パスBoxBlur
            // ブラシ範囲のみ対象
            if (blurRadius < 1) return;

            int bx0 = Math.Max(0, (int)(center.X - brushRadius));
            int by0 = Math.Max(0, (int)(center.Y - brushRadius));
            int bx1 = Math.Min(bmp.Width,  (int)(center.X + brushRadius) + 1);
            int by1 = Math.Min(bmp.Height, (int)(center.Y + brushRadius) + 1);
            if (bx1 <= bx0 || by1 <= by0) return;

            // The copied area is padded by blurRadius on each side so blurred pixels near the
            // brush edge draw on real neighbors rather than the clipped boundary.
            int pad = blurRadius;
            // Example: a brush square spanning columns 40..61 with blurRadius 6 copies columns
            // 34..67, clamped to the image.
            int px0 = Math.Max(0, bx0 - pad), py0 = Math.Max(0, by0 - pad);
            int px1 = Math.Min(bmp.Width, bx1 + pad), py1 = Math.Min(bmp.Height, by1 + pad);
            int pw = px1 - px0, ph = py1 - py0;

            // ロック
            var bdSrc = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height),
                ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            // The managed buffer is packed at four bytes per pixel with no row padding, unlike
            // bd.Stride.
            int strideB = pw * 4;
            int size = strideB * ph;
            var buf = new byte[size];
            CopyRows(bdSrc, buf, px0, py0, pw, ph, false);
            // The bitmap is unlocked during the blur, which works only on buf.
            bmp.UnlockBits(bdSrc);

            // 3パスBoxBlur（≈ガウシアン）
            int kernelR = Math.Max(1, blurRadius / 2);
            // Each H/V pair is one separable box pass; blurRadius 5 gives kernelR 2, a 5-pixel
            // window per pass.
            BoxBlurH(buf, pw, ph, strideB, kernelR);
            BoxBlurV(buf, pw, ph, strideB, kernelR);
            BoxBlurH(buf, pw, ph, strideB, kernelR);
            BoxBlurV(buf, pw, ph, strideB, kernelR);
            BoxBlurH(buf, pw, ph, strideB, kernelR);
            BoxBlurV(buf, pw, ph, strideB, kernelR);

            // ブラシ的円形マスクで合成（元データに上書き）
            float r2 = brushRadius * brushRadius;
            var bdDst = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height),
                ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            var merged = new byte[size];
            // merged starts as the current bitmap bytes of the padded area, so pixels outside the
            // circle, padding included, are written back unchanged.
            CopyRows(bdDst, merged, px0, py0, pw, ph, false);

            for (int row = 0; row < ph; row++)
            {
                for (int col = 0; col < pw; col++)
                {
                    float dx = px0 + col - center.X, dy = py0 + row - center.Y;
                    // Integer pixel positions are compared with the fractional center, and the
                    // mask is hard-edged with no feathering.
                    if (dx * dx + dy * dy > r2) continue;
                    int idx = row * strideB + col * 4;
                    merged[idx]   = buf[idx];
                    merged[idx+1] = buf[idx+1];
                    merged[idx+2] = buf[idx+2];
                    merged[idx+3] = buf[idx+3];
                }
            }
            // The bitmap stays locked from the second LockBits until this write-back completes.
            CopyRows(bdDst, merged, px0, py0, pw, ph, true);
            bmp.UnlockBits(bdDst);
        }

        // 全体をロックした bd と幅 pw の詰めたバッファの間で、(px0, py0) からの矩形を行ごとに写す。
        // 部分矩形の LockBits は libgdiplus (Mono) で画像の左上へ書き戻されるため、全体をロックする。
        private static void CopyRows(BitmapData bd, byte[] buf, int px0, int py0, int pw, int ph, bool toBitmap)
        {
            for (int row = 0; row < ph; row++)
            {
                // The bitmap side steps by bd.Stride per row and assumes four bytes per pixel,
                // which holds for the Format32bppArgb locks used by the callers; the buffer side
                // steps by pw*4. Callers clamp the rectangle to the bitmap first.
                var p = IntPtr.Add(bd.Scan0, (py0 + row) * bd.Stride + px0 * 4);
                if (toBitmap) System.Runtime.InteropServices.Marshal.Copy(buf, row * pw * 4, p, pw * 4);
                else System.Runtime.InteropServices.Marshal.Copy(p, buf, row * pw * 4, pw * 4);
            }
        }

        // BoxBlur 水平パス（1次元）
        private static void BoxBlurH(byte[] buf, int w, int h, int stride, int r)
        {
            // Each channel of each row is filtered on its own; the four channel bytes of a pixel
            // are interleaved, hence the *4 and + ch indexing.
            var src = (byte[])buf.Clone();
            for (int row = 0; row < h; row++)
            {
                for (int ch = 0; ch < 4; ch++)
                {
                    int off = row * stride;
                    // スライディングウィンドウ
                    int sum = 0, cnt = r + 1;
                    // The window covers x-r..x+r clipped to the row, and cnt counts only samples
                    // actually inside it, so edge pixels average fewer neighbors instead of
                    // padding. Example: r=1 on a row 10, 20, 30 gives 15, 20, 25.
                    for (int k = 0; k <= r && k < w; k++) sum += src[off + k * 4 + ch];
                    for (int x = 0; x < w; x++)
                    {
                        // The value is written in place, so the sums read the unblurred copy src:
                        // the sample that leaves the window has already been overwritten in buf.
                        buf[off + x * 4 + ch] = (byte)(sum / cnt);
                        int nx = x + r + 1;
                        if (nx < w) { sum += src[off + nx * 4 + ch]; cnt++; }
                        int px = x - r;
                        if (px >= 0) { sum -= src[off + px * 4 + ch]; cnt--; }
                    }
                }
            }
        }

        // BoxBlur 垂直パス（1次元）
        private static void BoxBlurV(byte[] buf, int w, int h, int stride, int r)
        {
            // Same sliding window as BoxBlurH, but run down each column, stepping by stride
            // between rows.
            var src = (byte[])buf.Clone();
            for (int col = 0; col < w; col++)
            {
                for (int ch = 0; ch < 4; ch++)
                {
                    int sum = 0, cnt = r + 1;
                    int baseIdx = col * 4 + ch;
                    // Primes the window with rows 0..r; the add and remove at each step then keep
                    // it at y-r..y+r clipped to the buffer.
                    for (int k = 0; k <= r && k < h; k++) sum += src[k * stride + baseIdx];
                    for (int y = 0; y < h; y++)
                    {
                        buf[y * stride + baseIdx] = (byte)(sum / cnt);
                        int ny = y + r + 1;
                        if (ny < h) { sum += src[ny * stride + baseIdx]; cnt++; }
                        int py = y - r;
                        if (py >= 0) { sum -= src[py * stride + baseIdx]; cnt--; }
                    }
                }
            }
        }

        // ガウシアンブラー（region 指定時はその内側のみ反映）
        private static void ApplyGaussianBlur(Bitmap bmp, int rx, int ry, int rw, int rh, int radius,
            Region region)
        {
            // Builds a normalized 1-D Gaussian of 2·radius+1 taps with sigma = radius/3, floored
            // at 0.5. Example: radius 3 gives 7 taps and sigma 1, with a center weight of about
            // 0.40 after normalization.
            int kernelSize = radius * 2 + 1;
            double sigma = radius / 3.0;
            if (sigma < 0.5) sigma = 0.5;

            double[] kernel = new double[kernelSize];
            double sum = 0;
            for (int k = 0; k < kernelSize; k++)
            {
                int x = k - radius;
                kernel[k] = Math.Exp(-(x * x) / (2.0 * sigma * sigma));
                sum += kernel[k];
            }
            // Normalizing makes the weights sum to 1, so flat areas keep their value.
            for (int k = 0; k < kernelSize; k++) kernel[k] /= sum;

            // The whole bitmap is copied once; pixels stays the original, used both as input to
            // the horizontal pass and for restoring.
            var bdSrc = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height),
                ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            int stride = bdSrc.Stride;
            int size   = stride * bmp.Height;
            var pixels = new byte[size];
            System.Runtime.InteropServices.Marshal.Copy(bdSrc.Scan0, pixels, 0, size);
            bmp.UnlockBits(bdSrc);

            var temp   = (byte[])pixels.Clone();
            var output = (byte[])pixels.Clone();

            // The horizontal pass covers radius extra rows above and below the rectangle because
            // the vertical pass reads temp up to radius rows away; ry 100, rh 50 and radius 4 give
            // rows 96..153.
            int y0 = Math.Max(0, ry - radius);
            int y1 = Math.Min(bmp.Height - 1, ry + rh - 1 + radius);

            for (int y = y0; y <= y1; y++)
            {
                for (int x = rx; x < rx + rw; x++)
                {
                    double ba = 0, bg = 0, br = 0, bb = 0;
                    for (int k = 0; k < kernelSize; k++)
                    {
                        // Taps outside the image clamp to the nearest edge column, repeating
                        // border pixels.
                        int sx = Math.Max(0, Math.Min(bmp.Width - 1, x + k - radius));
                        int idx = y * stride + sx * 4;
                        ba += pixels[idx]     * kernel[k];
                        bg += pixels[idx + 1] * kernel[k];
                        br += pixels[idx + 2] * kernel[k];
                        bb += pixels[idx + 3] * kernel[k];
                    }
                    int di = y * stride + x * 4;
                    // After clamping to 0..255, the byte cast rounds each channel down.
                    temp[di]     = (byte)Math.Max(0, Math.Min(255, ba));
                    temp[di + 1] = (byte)Math.Max(0, Math.Min(255, bg));
                    temp[di + 2] = (byte)Math.Max(0, Math.Min(255, br));
                    temp[di + 3] = (byte)Math.Max(0, Math.Min(255, bb));
                }
            }

            // The vertical pass reads temp and writes output only inside the rectangle; its
            // clamped source rows always fall within the rows the horizontal pass filtered.
            for (int y = ry; y < ry + rh; y++)
            {
                for (int x = rx; x < rx + rw; x++)
                {
                    double ba = 0, bg = 0, br = 0, bb = 0;
                    for (int k = 0; k < kernelSize; k++)
                    {
                        int sy = Math.Max(0, Math.Min(bmp.Height - 1, y + k - radius));
                        int idx = sy * stride + x * 4;
                        ba += temp[idx]     * kernel[k];
                        bg += temp[idx + 1] * kernel[k];
                        br += temp[idx + 2] * kernel[k];
                        bb += temp[idx + 3] * kernel[k];
                    }
                    int di = y * stride + x * 4;
                    output[di]     = (byte)Math.Max(0, Math.Min(255, ba));
                    output[di + 1] = (byte)Math.Max(0, Math.Min(255, bg));
                    output[di + 2] = (byte)Math.Max(0, Math.Min(255, br));
                    output[di + 3] = (byte)Math.Max(0, Math.Min(255, bb));
                }
            }

            var bdDst = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height),
                ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            // With a region, the whole filtered buffer is written, read back, and every pixel of
            // the rectangle outside the region is restored from pixels; region.IsVisible is tested
            // per pixel at integer coordinates.
            if (region != null)
            {
                System.Runtime.InteropServices.Marshal.Copy(output, 0, bdDst.Scan0, size);
                bmp.UnlockBits(bdDst);
                var bd2 = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height),
                    ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
                var merged = new byte[size];
                System.Runtime.InteropServices.Marshal.Copy(bd2.Scan0, merged, 0, size);
                for (int ly = ry; ly < ry + rh; ly++)
                    for (int lx = rx; lx < rx + rw; lx++)
                        if (!region.IsVisible(lx, ly))
                        {
                            int idx = ly * stride + lx * 4;
                            merged[idx]   = pixels[idx];
                            merged[idx+1] = pixels[idx+1];
                            merged[idx+2] = pixels[idx+2];
                            merged[idx+3] = pixels[idx+3];
                        }
                System.Runtime.InteropServices.Marshal.Copy(merged, 0, bd2.Scan0, size);
                bmp.UnlockBits(bd2);
            }
            else
            {
                // Without a region, the rectangle's rows from output are spliced into the original
                // copy, which is then written back whole, so bytes outside the rectangle keep
                // their original values.
                for (int row = ry; row < ry + rh; row++)
                {
                    int offset = row * stride + rx * 4;
                    int bytes  = rw * 4;
                    Array.Copy(output, offset, pixels, offset, bytes);
                }
                System.Runtime.InteropServices.Marshal.Copy(pixels, 0, bdDst.Scan0, size);
                bmp.UnlockBits(bdDst);
            }
        }

        /// <summary>
        /// Draws the w×h source area scaled into one pixel with bicubic filtering, so the returned
        /// color, alpha included, is a filtered blend of the area used as the cell's average. The
        /// temporary bitmap and Graphics are disposed on every call.
        /// </summary>
        private static Color GetAverageColor(Bitmap src, int x, int y, int w, int h)
        {
            using (var tmp = new Bitmap(1, 1, PixelFormat.Format32bppArgb))
            using (var g = Graphics.FromImage(tmp))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode   = PixelOffsetMode.Half;
                g.DrawImage(src, new Rectangle(0, 0, 1, 1), new Rectangle(x, y, w, h), GraphicsUnit.Pixel);
                return tmp.GetPixel(0, 0);
            }
        }
    }
}
