/*
 * Implements a Windows Forms control that shows one image fitted to its client area with wheel
 * zoom and right-drag pan, and edits a working copy with mosaic, blur, color-fill, band and dot
 * brush tools. Mouse input arrives either through the control's own overrides or through the
 * public Handle* methods. It is converted from control to image coordinates and routed by DrawMode
 * and SelectMode into brush strokes, rectangle or lasso selections, or a straight band. Each
 * stroke or applied selection first pushes a clone of the working bitmap onto a bounded undo
 * stack, then MosaicEngine changes that bitmap in place. A bitmap loaded from a folder can be
 * shown instead of the working copy until RestoreWorkImage is called.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ManualMosaicRetake
{
    /// <summary>
    /// Holds and disposes its own bitmaps (_original, _current, undo snapshots, the brush snapshot
    /// and the folder original) when they are replaced or cleared. GetCurrentBitmap returns the
    /// _current field itself rather than a clone.
    /// </summary>
    public class ImageCanvas : Control
    {
        /// <summary>
        /// Baseline that Reset copies back into _current and that CommitSave replaces with a clone
        /// of _current; null while nothing is loaded.
        /// </summary>
        Bitmap? _original;   // 保存済み状態（「やり直し開始」の基点）
        /// <summary>
        /// Working bitmap that every tool edits in place; input handlers and HasImage test it for
        /// null to decide whether an image is loaded.
        /// </summary>
        Bitmap? _current;    // 現在の編集状態
        /// <summary>
        /// Each entry is an independent clone of _current with the newest on top; Undo pops one and
        /// makes it the new _current, so the popped bitmap is then owned by that field.
        /// </summary>
        Stack<Bitmap> _undoStack = new Stack<Bitmap>();
        /// <summary>
        /// PushUndo trims the stack back to this many snapshots by discarding the oldest one.
        /// </summary>
        const int UndoMax = 20;

        // ===== 外部公開プロパティ =====
        public DrawMode  DrawMode   { get; set; } = DrawMode.Mosaic;
        public SelectMode SelectMode { get; set; } = SelectMode.Rect;
        /// <summary>
        /// Passed to MosaicEngine as the mosaic block size for brush, rectangle and lasso mosaics.
        /// </summary>
        public int   BlockSize       { get; set; } = 16;
        /// <summary>
        /// Diameter in image pixels for the Mole, MoleRemove and cover brushes; callers halve it
        /// into a radius, and OnPaint scales it to control pixels for the cursor ring.
        /// </summary>
        public float BrushSize       { get; set; } = 6f;
        /// <summary>
        /// Diameter in image pixels; besides the dab radius it sets the interpolation step of a
        /// mosaic stroke (30% of this value).
        /// </summary>
        public float MosaicBrushSize { get; set; } = 40f;
        public float BlurBrushSize   { get; set; } = 40f;
        /// <summary>
        /// Band thickness in image pixels, passed unchanged to ApplyBand and multiplied by the
        /// display scale only for the drag preview.
        /// </summary>
        public float BandWidth       { get; set; } = 20f;
        /// <summary>
        /// Passed unchanged to the blur brush and to the rectangle and lasso blur calls.
        /// </summary>
        public int   BlurStrength    { get; set; } = 10;

        // ===== ズーム・パン =====
        float _zoom = 1.0f;
        /// <summary>
        /// _zoom multiplies the fit-to-window scale, so 1.0 shows the whole image and the clamp
        /// keeps it between a tenth and twenty times that size.
        /// </summary>
        const float ZoomMin = 0.1f, ZoomMax = 20.0f;

        /// <summary>
        /// Returns to the centered fit-to-window view; the image and any edits are unaffected.
        /// </summary>
        public void ResetZoom()
        {
            _zoom = 1.0f; _panX = _panY = 0f;
            Invalidate();
        }

        // ===== 選択状態 =====
        bool _selecting;
        /// <summary>
        /// Image-space point where a rectangle or lasso selection began. In Rect mode the opposite
        /// corner is kept as the single entry of _lassoPoints.
        /// </summary>
        PointF _rectStart;                          // 矩形：始点
        /// <summary>
        /// Being in image coordinates, the points stay attached to the same pixels while the view
        /// is zoomed or panned, and DrawSelectionOverlay converts them back on each paint. In Rect
        /// mode it holds only the latest corner.
        /// </summary>
        List<PointF> _lassoPoints = new List<PointF>(); // フリー選択：画像座標のポイント列
        /// <summary>
        /// Set in HandleMouseMove once more than ten points exist and the pointer is within
        /// SnapDistPx of the first point. It clears again if the pointer moves away, and
        /// CommitMouseUp applies a lasso only while it is true.
        /// </summary>
        bool _lassoSnapped;                         // スナップ済みか
        const float SnapDistPx = 20f;               // スナップ判定距離（コントロール座標px）

        // ===== ブラシ描画 =====
        bool _painting;
        /// <summary>
        /// Image-space point where the brush was last applied; the next move interpolates dabs from
        /// here to the new position.
        /// </summary>
        PointF _prevPoint;
        /// <summary>
        /// Clone of _current taken when a mosaic brush stroke starts and passed to ApplyMosaicBrush
        /// together with _current on every dab; released when the stroke ends.
        /// </summary>
        Bitmap? _brushSnapshot;   // ブラシ開始時の結果画像

        // ===== 黒帯直線描画 =====
        bool _bandDrawing;
        /// <summary>
        /// Both ends are in image coordinates: _bandStart is fixed at mouse-down, and _bandEnd
        /// follows the pointer until mouse-up.
        /// </summary>
        PointF _bandStart, _bandEnd;

        // ===== 右ドラッグ画像移動 =====
        float _panX, _panY;
        /// <summary>
        /// True only between a right-button press and its release, or until the pointer leaves the
        /// control.
        /// </summary>
        bool _panning;
        /// <summary>
        /// Control-space position of the previous pan event; it is updated on every move so each
        /// move adds only its own delta to the pan.
        /// </summary>
        PointF _panStart;

        // ===== ブラシカーソル表示位置（コントロール座標） =====
        PointF? _lastCtrlPos;

        /// <summary>
        /// Raised after anything that can change CanUndo, including clearing the stack, so a
        /// listener can re-read CanUndo at that point.
        /// </summary>
        public event EventHandler? UndoStateChanged;
        /// <summary>
        /// Raised in CommitMouseUp, StopPainting and the stroke-ending branch of HandleMouseMove.
        /// For selections and bands it is raised only when an edit was actually applied.
        /// </summary>
        public event EventHandler? ImageModified; // 画像が変更された時に発火
        public bool CanUndo    => _undoStack.Count > 0;
        public bool HasImage   => _current != null;

        // ブラシサイズ変更時などにカーソル表示を更新する
        public void RefreshBrushCursor()
        {
            // Repaints only while a pointer position is recorded, because OnPaint draws the brush
            // outline only in that case.
            if (_lastCtrlPos.HasValue) Invalidate();
        }

        /// <summary>
        /// UserPaint makes OnPaint responsible for all drawing. Cross is the idle cursor that the
        /// pan handlers restore.
        /// </summary>
        public ImageCanvas()
        {
            // AllPaintingInWmPaint + OptimizedDoubleBuffer: ちらつきを抑制
            SetStyle(
                ControlStyles.UserPaint |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer,
                true);
            Cursor = Cursors.Cross;
        }

        // ===== 画像読み込み =====
        public void LoadImage(string path)
        {
            // Old state is released before loading, and the fields are cleared so a load that
            // throws leaves no image rather than disposed bitmaps.
            ClearUndo();
            // The old bitmaps are disposed and nulled before decoding, so if decoding throws,
            // HasImage reports false.
            _original?.Dispose(); _original = null;
            _current?.Dispose();  _current  = null;

            // WebP は WIC (System.Drawing.Image) が非対応のため独自デコードを使用
            // PNG/JPG は解像度情報を保持
            Bitmap? webpDecoded = null;
            // The finally block releases the intermediate WebP bitmap whether or not the copy
            // succeeds; any exception still propagates to the caller.
            try
            {
                // Only the lower-cased extension chooses the decoder, so ".WEBP" and ".webp" take
                // the same path and every other extension goes through Image.FromFile.
                var ext = System.IO.Path.GetExtension(path).ToLower();
                if (ext == ".webp")
                {
                    var bytes = System.IO.File.ReadAllBytes(path);
                    using (var wp = new WebP())
                        webpDecoded = wp.Decode(bytes);
                    // WebPデコード結果をPixelFormat.Format32bppArgbの新しいBitmapに描画（GDI+正規化 → ColorManagerアサートを防ぐ）
                    _original = new Bitmap(webpDecoded.Width, webpDecoded.Height,
                                           System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                    // Bitmaps loaded through the WebP path always get 96 dpi.
                    _original.SetResolution(96f, 96f);
                    using (var g = Graphics.FromImage(_original))
                        g.DrawImage(webpDecoded, 0, 0, webpDecoded.Width, webpDecoded.Height);
                }
                else
                {
                    // Image.FromFile経由（解像度はSetResolutionで転送）
                    using (var src = Image.FromFile(path))
                    {
                        // Copying into a new 32bpp ARGB bitmap and then disposing src releases the
                        // file, since an Image from FromFile keeps its file open until it is
                        // disposed.
                        _original = new Bitmap(src.Width, src.Height,
                                               System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                        // 解像度の無い JPEG は libgdiplus (Mono) で 0 dpi になり SetResolution が例外を出すので、その時は既定の 96 dpi のまま
                        if (src.HorizontalResolution > 0 && src.VerticalResolution > 0)
                            _original.SetResolution(src.HorizontalResolution, src.VerticalResolution);
                        using (var g = Graphics.FromImage(_original))
                            g.DrawImage(src, 0, 0, src.Width, src.Height);
                    }
                }
            }
            finally { webpDecoded?.Dispose(); }
            // _current starts as a separate clone, so edits never touch _original and Reset can
            // rebuild from it.
            _current = (Bitmap)_original.Clone();
            UndoStateChanged?.Invoke(this, EventArgs.Empty);
            Invalidate();
        }

        // ===== 書き出し用に現在の画像を返す =====
        public Bitmap? GetCurrentBitmap() => _current;

        // ===== 原画表示を解除して作業画像の表示に戻す =====
        public void RestoreWorkImage()
        {
            // Only hides the folder original. The bitmap stays loaded, so ShowOriginalTemporary
            // can show it again without reloading.
            _showingOriginal = false;
            Invalidate();
        }
        /// <summary>
        /// OnPaint, GetFitScale and GetImageRect use _originalFromFolder only when this flag is
        /// true and the bitmap is non-null; otherwise they fall back to _current.
        /// </summary>
        bool _showingOriginal;  // true: _originalFromFolder を表示中
        Bitmap? _originalFromFolder;

        // フォルダから読み込んだ _original を外部から注入する
        public bool LoadOriginalFromFolder(string originalPath)
        {
            // The previous folder original is discarded first, so a skipped or failed load leaves
            // no stale bitmap from an earlier file.
            _originalFromFolder?.Dispose();
            _originalFromFolder = null;
            if (string.IsNullOrEmpty(originalPath) || !System.IO.File.Exists(originalPath))
                return false;
            // Any exception from reading or decoding is caught, and the method reports it only as
            // a false return.
            try
            {
                var bytes = System.IO.File.ReadAllBytes(originalPath);
                var ext = System.IO.Path.GetExtension(originalPath).ToLower();
                if (ext == ".webp")
                {
                    using (var wp = new WebP())
                    using (var d = wp.Decode(bytes))
                    {
                        _originalFromFolder = new Bitmap(d.Width, d.Height,
                                                         System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                        _originalFromFolder.SetResolution(96f, 96f);
                        using (var g = Graphics.FromImage(_originalFromFolder))
                            g.DrawImage(d, 0, 0);
                    }
                }
                else
                {
                    // The whole file is already read into bytes, so the file is not held open. The
                    // copy into a new bitmap is still needed because a Bitmap built on a stream
                    // depends on that stream for its lifetime.
                    using (var ms = new System.IO.MemoryStream(bytes))
                    using (var src = new Bitmap(ms))
                    {
                        _originalFromFolder = new Bitmap(src.Width, src.Height,
                            System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                        if (src.HorizontalResolution > 0 && src.VerticalResolution > 0)
                            _originalFromFolder.SetResolution(src.HorizontalResolution, src.VerticalResolution);
                        using (var g = Graphics.FromImage(_originalFromFolder))
                            g.DrawImage(src, 0, 0);
                    }
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Disposes the folder original and leaves the display on _current; the working image and
        /// undo history are unaffected.
        /// </summary>
        public void ClearOriginalFromFolder()
        {
            _originalFromFolder?.Dispose();
            _originalFromFolder = null;
            _showingOriginal = false;
        }

        public void ShowOriginalTemporary()
        {
            // The guard checks only that an image is loaded. If no folder original exists, OnPaint
            // keeps showing _current even with the flag set.
            if (_original == null) return;
            _showingOriginal = true;
            Invalidate();
        }

        // ===== やり直し選択：最後の操作を戻す =====
        public void Undo()
        {
            if (_undoStack.Count == 0) return;
            // The current bitmap is disposed before being replaced. The popped snapshot is no
            // longer referenced by the stack, so _current becomes its sole owner.
            _current?.Dispose();
            _current = _undoStack.Pop();
            UndoStateChanged?.Invoke(this, EventArgs.Empty);
            Invalidate();
        }

        // ===== 全操作を破棄して _original に戻る =====
        public void Reset()
        {
            if (_original == null) return;
            // All snapshots are dropped, so after a Reset, Undo cannot return to the pre-reset
            // edits.
            ClearUndo();
            _current?.Dispose();
            _current = (Bitmap)_original.Clone();
            UndoStateChanged?.Invoke(this, EventArgs.Empty);
            Invalidate();
        }

        // ===== 読み込み取消：すべてのデータを破棄して待ち受け状態に戻す =====
        public void ClearImage()
        {
            // Selection and painting flags are cleared together with the bitmaps, so a later
            // mouse-up finds no selection or stroke to finish.
            ClearUndo();
            _original?.Dispose(); _original = null;
            _current?.Dispose();  _current  = null;
            _selecting = false;
            _lassoPoints.Clear();
            _lassoSnapped = false;
            _painting = false;
            UndoStateChanged?.Invoke(this, EventArgs.Empty);
            Invalidate();
        }

        // ===== 保存完了後：_current を新たな _original として昇格し、undo スタックを破棄 =====
        public void CommitSave()
        {
            // The saved state becomes the new Reset baseline. Clearing the stack means Undo cannot
            // step back past the save.
            if (_current == null) return;
            _original?.Dispose();
            _original = (Bitmap)_current.Clone();
            ClearUndo();
        }

        void ClearUndo()
        {
            // Every snapshot is disposed here, because the stack is the only holder of these
            // clones.
            foreach (var b in _undoStack) b.Dispose();
            _undoStack.Clear();
            UndoStateChanged?.Invoke(this, EventArgs.Empty);
        }

        void PushUndo()
        {
            // Must be called with an image loaded and before the engine changes _current, so the
            // snapshot holds the pre-edit pixels.
            _undoStack.Push((Bitmap)_current!.Clone());
            // With UndoMax 20, the 21st push leaves 21 entries; the bottom (oldest) one is
            // disposed and 20 remain, with the newest still on top.
            if (_undoStack.Count > UndoMax)
            {
                // The list holds the stack in enumeration order, top first, so its last element is
                // the one that gets dropped. The Stack constructor pushes in list order, so the list
                // is reversed first to keep the newest snapshot on top.
                var list = new List<Bitmap>(_undoStack);
                list[list.Count - 1].Dispose();
                list.RemoveAt(list.Count - 1);
                list.Reverse();
                _undoStack = new Stack<Bitmap>(list);
            }
            UndoStateChanged?.Invoke(this, EventArgs.Empty);
        }

        // ===== スケール計算 =====
        float GetFitScale()
        {
            // Returns the largest uniform scale at which the displayed bitmap fits the client
            // area. For example, a 2000×1000 image in an 800×600 control gives min(0.4, 0.6) =
            // 0.4, leaving bands above and below.
            if (_current == null) return 1f;
            float cw = ClientSize.Width, ch = ClientSize.Height;
            // The scale is computed from the displayed bitmap's own size, so a folder original of
            // different dimensions is fitted by its own size.
            var bmp = (_showingOriginal && _originalFromFolder != null) ? _originalFromFolder : _current;
            float iw = bmp.Width, ih = bmp.Height;
            return Math.Min(cw / iw, ch / ih);
        }

        /// <summary>
        /// Centers the scaled bitmap in the client area and then shifts it by the pan. Continuing
        /// the example, zoom 1 with no pan gives an 800×400 rectangle at (0, 100).
        /// </summary>
        RectangleF GetImageRect()
        {
            if (_current == null) return RectangleF.Empty;
            var bmp = (_showingOriginal && _originalFromFolder != null) ? _originalFromFolder : _current;
            float scale = GetFitScale() * _zoom;
            float dw = bmp.Width  * scale;
            float dh = bmp.Height * scale;
            float cw = ClientSize.Width, ch = ClientSize.Height;
            float x = (cw - dw) / 2f + _panX;
            float y = (ch - dh) / 2f + _panY;
            return new RectangleF(x, y, dw, dh);
        }

        /// <summary>
        /// Maps a control point into _current's pixel space by its relative position inside the
        /// displayed rectangle, then clamps the result to [0, width] and [0, height]. Presses
        /// outside the image therefore land on its edge. With the rectangle above, control point
        /// (400, 300) maps to image point (1000, 500).
        /// </summary>
        PointF ToImagePos(PointF ctrl)
        {
            var r = GetImageRect();
            // An empty rectangle occurs only when no image is loaded, and the origin is then
            // returned.
            if (r.IsEmpty) return PointF.Empty;
            float ix = (ctrl.X - r.X) / r.Width  * _current!.Width;
            float iy = (ctrl.Y - r.Y) / r.Height * _current!.Height;
            return new PointF(
                Math.Max(0, Math.Min(_current!.Width,  ix)),
                Math.Max(0, Math.Min(_current!.Height, iy)));
        }

        /// <summary>
        /// Inverse of ToImagePos without clamping. It requires a loaded image because it divides by
        /// _current's size.
        /// </summary>
        PointF ToCtrlPos(PointF img)
        {
            var r = GetImageRect();
            return new PointF(
                r.X + img.X / _current!.Width  * r.Width,
                r.Y + img.Y / _current!.Height * r.Height);
        }

        // ===== 描画 =====
        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(Color.FromArgb(20, 20, 20));

            // With no image loaded, only the placeholder text is drawn and every overlay is
            // skipped.
            if (_current == null)
            {
                using (var brush = new SolidBrush(Color.FromArgb(60, 60, 60)))
                using (var fmt   = new StringFormat
                           { Alignment = StringAlignment.Center,
                             LineAlignment = StringAlignment.Center })
                {
                    e.Graphics.DrawString(
                        "フォルダを選択して画像を開いてください",
                        this.Font, brush, ClientRectangle, fmt);
                }
                return;
            }

            var r = GetImageRect();

            // HighQualityBicubic: 縮小時のジャギーを抑える
            e.Graphics.InterpolationMode =
                InterpolationMode.HighQualityBicubic;

            // _originalFromFolder が有効で原画表示中ならそれを表示
            var displayImage = (_showingOriginal && _originalFromFolder != null) ? _originalFromFolder : _current;
            // The displayed bitmap is stretched into the zoomed and panned rectangle; _current
            // itself is not resampled.
            e.Graphics.DrawImage(displayImage, r);

            // --- 選択中のオーバーレイ ---
            if (_selecting)
            {
                var dm = DrawMode;
                // The overlay is drawn only in the modes whose mouse-down starts a rectangle or
                // lasso selection.
                if (dm == DrawMode.Mosaic || dm == DrawMode.CoverWhite || dm == DrawMode.CoverBlack || dm == DrawMode.Blur)
                    DrawSelectionOverlay(e.Graphics);
            }

            // --- 黒帯プレビュー ---
            if (_bandDrawing)
            {
                var dm = DrawMode;
                if (dm == DrawMode.BandBlack || dm == DrawMode.BandWhite)
                {
                    // The endpoints are converted on every paint, so the preview follows zoom and
                    // pan during the drag.
                    var start = ToCtrlPos(_bandStart);
                    var end   = ToCtrlPos(_bandEnd);
                    // Converts image pixels to control pixels so the preview band matches the
                    // width ApplyBand will use at the current zoom.
                    float scale = GetImageRect().Width / _current!.Width;
                    float w = BandWidth * scale;
                    // Flat caps end the preview exactly at the two endpoints. The color matches
                    // the band's fill color at partial opacity.
                    using (var pen = new Pen(dm == DrawMode.BandWhite ? Color.FromArgb(180, 255, 255, 255) : Color.FromArgb(180, 0, 0, 0), w) { StartCap = LineCap.Flat, EndCap = LineCap.Flat })
                        e.Graphics.DrawLine(pen, start, end);
                }
            }

            // --- ブラシ・消しブラシ・黒帯ブラシのカーソル表示（_lastCtrlPos があれば描画）---
            if (_lastCtrlPos.HasValue && _current != null)
            {
                var p = _lastCtrlPos.Value;
                var dm = DrawMode;
                var sm = SelectMode;
                // Control pixels per image pixel. At 0.4, a BrushSize of 6 draws a ring of radius
                // 1.2 control pixels.
                float scale = GetImageRect().Width / _current.Width;

                if (dm == DrawMode.Mole || dm == DrawMode.MoleRemove)
                {
                    float rr = BrushSize / 2f * scale;
                    var col = dm == DrawMode.MoleRemove ? Color.FromArgb(220, 220, 60, 60) : Color.FromArgb(220, 60, 200, 80);
                    using (var pen = new Pen(col, 1.5f))
                    {
                        e.Graphics.DrawEllipse(pen, p.X - rr, p.Y - rr, rr * 2f, rr * 2f);
                        // The cross arms reach at least 6 control pixels beyond the ring, so the
                        // cursor stays visible when the brush is tiny at low zoom.
                        float plus = Math.Max(6f, rr * 0.4f);
                        e.Graphics.DrawLine(pen, p.X, p.Y - rr - plus, p.X, p.Y + rr + plus);
                        e.Graphics.DrawLine(pen, p.X - rr - plus, p.Y, p.X + rr + plus, p.Y);
                    }
                }
                else if (dm == DrawMode.CoverWhite || dm == DrawMode.CoverBlack)
                {
                    // CoverWhite: 白 / CoverBlack: 黒（引き白線＋濃色線で視認性向上）
                    float rr = BrushSize / 2f * scale;
                    float plus = Math.Max(6f, rr * 0.4f);
                    bool isWhite = dm == DrawMode.CoverWhite;
                    var outerColor = isWhite ? Color.FromArgb(180, 0, 0, 0) : Color.FromArgb(180, 255, 255, 255);
                    var fillColor  = isWhite ? Color.FromArgb(60, 255, 255, 255) : Color.FromArgb(60, 0, 0, 0);
                    var innerColor = isWhite ? Color.FromArgb(220, 240, 240, 240) : Color.FromArgb(220, 30, 30, 30);
                    using (var brush = new SolidBrush(fillColor))
                        e.Graphics.FillEllipse(brush, p.X - rr, p.Y - rr, rr * 2f, rr * 2f);
                    // A wide pen in the contrasting color is drawn first and a thin pen in the
                    // fill's color on top of it, so the outline shows over both light and dark
                    // pixels.
                    using (var pen = new Pen(outerColor, 3.5f))
                    {
                        e.Graphics.DrawEllipse(pen, p.X - rr, p.Y - rr, rr * 2f, rr * 2f);
                        e.Graphics.DrawLine(pen, p.X, p.Y - rr - plus, p.X, p.Y + rr + plus);
                        e.Graphics.DrawLine(pen, p.X - rr - plus, p.Y, p.X + rr + plus, p.Y);
                    }
                    using (var pen = new Pen(innerColor, 1.5f))
                    {
                        e.Graphics.DrawEllipse(pen, p.X - rr, p.Y - rr, rr * 2f, rr * 2f);
                        e.Graphics.DrawLine(pen, p.X, p.Y - rr - plus, p.X, p.Y + rr + plus);
                        e.Graphics.DrawLine(pen, p.X - rr - plus, p.Y, p.X + rr + plus, p.Y);
                    }
                }
                else if (dm == DrawMode.BandWhite || dm == DrawMode.BandBlack)
                {
                    // BandWhite: 白 / BandBlack: 黒
                    float rr = 24f;
                    // The band cursor uses fixed control-pixel sizes (radius 24, arms 30)
                    // independent of zoom and BandWidth; the real band width appears only in the
                    // drag preview.
                    float maxLen = 30f;
                    bool isWhite = dm == DrawMode.BandWhite;
                    var outerColor = isWhite ? Color.FromArgb(180, 0, 0, 0) : Color.FromArgb(180, 255, 255, 255);
                    var fillColor  = isWhite ? Color.FromArgb(60, 255, 255, 255) : Color.FromArgb(60, 0, 0, 0);
                    var innerColor = isWhite ? Color.FromArgb(220, 240, 240, 240) : Color.FromArgb(220, 30, 30, 30);
                    using (var brush = new SolidBrush(fillColor))
                        e.Graphics.FillEllipse(brush, p.X - rr, p.Y - rr, rr * 2f, rr * 2f);
                    using (var pen = new Pen(outerColor, 3.5f))
                    {
                        e.Graphics.DrawEllipse(pen, p.X - rr, p.Y - rr, rr * 2f, rr * 2f);
                        e.Graphics.DrawLine(pen, p.X, p.Y - maxLen, p.X, p.Y + maxLen);
                        e.Graphics.DrawLine(pen, p.X - maxLen, p.Y, p.X + maxLen, p.Y);
                    }
                    using (var pen = new Pen(innerColor, 1.5f))
                    {
                        e.Graphics.DrawEllipse(pen, p.X - rr, p.Y - rr, rr * 2f, rr * 2f);
                        e.Graphics.DrawLine(pen, p.X, p.Y - maxLen, p.X, p.Y + maxLen);
                        e.Graphics.DrawLine(pen, p.X - maxLen, p.Y, p.X + maxLen, p.Y);
                    }
                }
                else if (dm == DrawMode.Mosaic && sm == SelectMode.Brush)
                {
                    float rr = MosaicBrushSize / 2f * scale;
                    // The ring is red while a stroke is in progress and green while hovering.
                    using (var pen = new Pen(_painting ? Color.FromArgb(220, 220, 60, 60) : Color.FromArgb(220, 60, 200, 80), 2f))
                        e.Graphics.DrawEllipse(pen, p.X - rr, p.Y - rr, rr * 2f, rr * 2f);
                }
                else if (dm == DrawMode.Blur && sm == SelectMode.Brush)
                {
                    float rr = BlurBrushSize / 2f * scale;
                    using (var pen = new Pen(_painting ? Color.FromArgb(220, 220, 60, 60) : Color.FromArgb(220, 60, 200, 80), 2f))
                        e.Graphics.DrawEllipse(pen, p.X - rr, p.Y - rr, rr * 2f, rr * 2f);
                }
            }
        }

        void DrawSelectionOverlay(Graphics g)
        {
            if (SelectMode == SelectMode.Rect)
            {
                // No opposite corner exists until the first move after the press, so nothing is
                // drawn on a bare click.
                if (_lassoPoints.Count == 0) return;
                var a = ToCtrlPos(_rectStart);
                var b = ToCtrlPos(_lassoPoints[_lassoPoints.Count - 1]);
                // The corners are normalized so a drag upward or to the left still gives a
                // positive width and height.
                float l = Math.Min(a.X, b.X);
                float t = Math.Min(a.Y, b.Y);
                float w = Math.Abs(b.X - a.X);
                float h = Math.Abs(b.Y - a.Y);
                using (var fill = new SolidBrush(Color.FromArgb(40, 91, 141, 239)))
                    g.FillRectangle(fill, l, t, w, h);
                using (var pen = new Pen(Color.FromArgb(230, 91, 141, 239), 1.5f) { DashPattern = new float[] { 5, 4 } })
                    g.DrawRectangle(pen, l, t, w, h);
            }
            else
            {
                // DrawLines needs at least two points.
                if (_lassoPoints.Count < 2) return;
                var ctrlPts = new PointF[_lassoPoints.Count];
                for (int i = 0; i < ctrlPts.Length; i++) ctrlPts[i] = ToCtrlPos(_lassoPoints[i]);

                // スパン線（破線）
                using (var pen = new Pen(Color.FromArgb(230, 91, 141, 239), 1.5f) { DashPattern = new float[] { 5, 4 } })
                    g.DrawLines(pen, ctrlPts);

                // スナップ済みなら始点へ戻る線と塗り
                if (_lassoSnapped)
                {
                    // Once snapped, a closing segment from the last point back to the first is
                    // drawn, and the polygon is filled to preview the region that will be applied.
                    using (var pen = new Pen(Color.FromArgb(230, 91, 239, 130), 1.5f) { DashPattern = new float[] { 3, 3 } })
                        g.DrawLine(pen, ctrlPts[ctrlPts.Length - 1], ctrlPts[0]);
                    using (var fill = new SolidBrush(Color.FromArgb(40, 91, 141, 239)))
                        g.FillPolygon(fill, ctrlPts);
                }

                // 始点インジケーター
                var start = ToCtrlPos(_lassoPoints[0]);
                // Marks the lasso's first point as a 10-pixel disc, which turns green once the
                // pointer is close enough to close the loop.
                using (var brush = new SolidBrush(_lassoSnapped ? Color.FromArgb(230, 91, 239, 130) : Color.FromArgb(180, 91, 141, 239)))
                    g.FillEllipse(brush, start.X - 5f, start.Y - 5f, 10f, 10f);
                using (var pen = new Pen(Color.White, 1.5f))
                    g.DrawEllipse(pen, start.X - 5f, start.Y - 5f, 10f, 10f);
            }
        }

        // ===== ホイールズーム（マウス位置中心） =====
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            HandleZoom(e);
        }

        // API 経由で呼び出せるズーム処理
        public void HandleZoom(MouseEventArgs e)
        {
            if (_current == null) return;
            // Each event zooms by a fixed 1.15× in the sign's direction; the size of Delta does
            // not matter.
            float factor = e.Delta > 0 ? 1.15f : (1f / 1.15f);
            float newZoom = Math.Max(ZoomMin, Math.Min(ZoomMax, _zoom * factor));
            // At either clamp limit the zoom cannot change, so the pan is left alone and no
            // repaint is requested.
            if (newZoom == _zoom) return;

            float cw = ClientSize.Width, ch = ClientSize.Height;
            // Offset of the mouse from the image center, which lies at the client center plus the
            // pan.
            float ix = e.X - (cw / 2f + _panX);
            float iy = e.Y - (ch / 2f + _panY);
            float fitScale = GetFitScale();
            float oldScale = fitScale * _zoom;
            float newScale = fitScale * newZoom;
            // Shifts the pan so the image point under the cursor stays put. Only the scale ratio
            // matters, so fitScale cancels out. For example, with the mouse 100 px right of center
            // zooming in by 1.15, the pan moves by 100 − 115 = −15, and the point, now 115 px from
            // a center 15 px further left, stays under the cursor.
            _panX += ix - ix * (newScale / oldScale);
            _panY += iy - iy * (newScale / oldScale);
            _zoom = newZoom;
            Invalidate();
        }

        // ===== マウスイベント =====

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // Recorded on every move, in every mode, so OnPaint can place the brush outline.
            _lastCtrlPos = e.Location;

            if (_panning)
            {
                // Adds only the movement since the previous event, then makes this position the
                // new reference.
                _panX += e.X - _panStart.X;
                _panY += e.Y - _panStart.Y;
                _panStart = e.Location;
                Invalidate();
                return;
            }

            // ブラシモード：MouseMove で描画
            if (DrawMode == DrawMode.Mosaic && SelectMode == SelectMode.Brush)
            {
                // While not painting, this branch only repaints to move the ring and never reaches
                // HandleMouseMove.
                if (_painting)
                {
                    var pos = ToImagePos(e.Location);
                    float dx = pos.X - _prevPoint.X, dy = pos.Y - _prevPoint.Y;
                    float dist = (float)Math.Sqrt(dx * dx + dy * dy);
                    // A move with no image-space displacement, such as one along a clamped edge,
                    // stamps nothing but still repaints.
                    if (dist > 0f)
                    {
                        // Dabs are spaced at 30% of the brush diameter. For MosaicBrushSize 40 the
                        // step is 12, so a 50-pixel move gives ceil(50 / 12) = 5 dabs at t = 0.2 …
                        // 1.0.
                        float step = MosaicBrushSize * 0.3f;
                        int steps = Math.Max(1, (int)Math.Ceiling(dist / step));
                        for (int i = 1; i <= steps; i++)
                        {
                            float t = (float)i / steps;
                            // Every dab receives the snapshot taken at mouse-down alongside
                            // _current.
                            MosaicEngine.ApplyMosaicBrush(_current!, _brushSnapshot!,
                                new PointF(_prevPoint.X + dx * t, _prevPoint.Y + dy * t),
                                MosaicBrushSize / 2f, BlockSize);
                        }
                        _prevPoint = pos;
                    }
                    Invalidate();
                }
                else { Invalidate(); } // カーソル位置を描き直す
                return;
            }

            // Blurブラシ：MouseMove で描画
            if (DrawMode == DrawMode.Blur && SelectMode == SelectMode.Brush)
            {
                if (_painting)
                {
                    var pos = ToImagePos(e.Location);
                    float dx = pos.X - _prevPoint.X, dy = pos.Y - _prevPoint.Y;
                    float dist = (float)Math.Sqrt(dx * dx + dy * dy);
                    if (dist > 0f)
                    {
                        // Same spacing rule as the mosaic brush, based on BlurBrushSize.
                        float step = BlurBrushSize * 0.3f;
                        int steps = Math.Max(1, (int)Math.Ceiling(dist / step));
                        for (int i = 1; i <= steps; i++)
                        {
                            float t = (float)i / steps;
                            MosaicEngine.ApplyBlurBrush(_current!,
                                new PointF(_prevPoint.X + dx * t, _prevPoint.Y + dy * t),
                                BlurBrushSize / 2f, BlurStrength);
                        }
                        _prevPoint = pos;
                    }
                    Invalidate();
                    Update(); // 即時WM_PAINT → 残像防止
                }
                else { Invalidate(); }
                return;
            }

            // All other modes share HandleMouseMove with the public API path.
            HandleMouseMove(e.X, e.Y);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // 右ドラッグ → 画像移動
            if (e.Button == MouseButtons.Right && _current != null)
            {
                // A right press starts panning in any mode, but only when an image is loaded.
                _panning = true;
                _panStart = e.Location;
                Cursor = Cursors.SizeAll;
                return;
            }

            // Only the left button starts an edit.
            if (e.Button != MouseButtons.Left || _current == null) return;
            var imgPos = ToImagePos(e.Location);

            // ブラシモード：Undoプッシュしてから描画開始
            if (DrawMode == DrawMode.Mosaic && SelectMode == SelectMode.Brush)
            {
                // The undo snapshot and the brush snapshot are both taken before the first dab, so
                // both hold the pre-stroke pixels.
                PushUndo();
                _painting = true;
                _prevPoint = imgPos;
                _brushSnapshot?.Dispose();
                _brushSnapshot = (Bitmap)_current.Clone();
                MosaicEngine.ApplyMosaicBrush(_current, _brushSnapshot, imgPos,
                    MosaicBrushSize / 2f, BlockSize);
                Invalidate();
                return;
            }

            // Blurブラシ：Undoプッシュしてから描画開始
            if (DrawMode == DrawMode.Blur && SelectMode == SelectMode.Brush)
            {
                PushUndo();
                _painting = true;
                _prevPoint = imgPos;
                MosaicEngine.ApplyBlurBrush(_current, imgPos, BlurBrushSize / 2f, BlurStrength);
                Invalidate();
                return;
            }

            // Reached only when SelectMode is not Brush. It starts a rectangle or lasso, and
            // nothing is pushed to undo until the selection is applied on release.
            if (DrawMode == DrawMode.Mosaic)
            {
                _selecting = true;
                _rectStart = imgPos;
                _lassoPoints.Clear();
                _lassoSnapped = false;
            }
            else if (DrawMode == DrawMode.MoleRemove)
            {
                // MoleRemove pushes undo once per stroke and applies its first dab at the press
                // point.
                PushUndo();
                _painting = true;
                _prevPoint = imgPos;
                MosaicEngine.ApplyMoleRemove(_current, imgPos, BrushSize / 2f);
                Invalidate();
            }
            else if (DrawMode == DrawMode.CoverWhite || DrawMode == DrawMode.CoverBlack)
            {
                if (SelectMode == SelectMode.Brush)
                {
                    PushUndo();
                    _painting = true;
                    _prevPoint = imgPos;
                    var color = DrawMode == DrawMode.CoverWhite ? Color.White : Color.Black;
                    MosaicEngine.ApplyColorBrush(_current, imgPos, BrushSize / 2f, color);
                    Invalidate();
                }
                else
                {
                    _selecting = true;
                    _rectStart = imgPos;
                    _lassoPoints.Clear();
                    _lassoSnapped = false;
                }
            }
            else if (DrawMode == DrawMode.BandBlack || DrawMode == DrawMode.BandWhite)
            {
                // Start and end are set to the same point, so the preview has zero length until
                // the pointer moves.
                _bandDrawing = true;
                _bandStart = imgPos;
                _bandEnd   = imgPos;
            }
            else if (DrawMode == DrawMode.Blur)
            {
                _selecting = true;
                _rectStart = imgPos;
                _lassoPoints.Clear();
                _lassoSnapped = false;
            }
            else // Mole
            {
                // Every DrawMode value not matched above ends up here and is treated as Mole.
                PushUndo();
                _painting = true;
                _prevPoint = imgPos;
                MosaicEngine.ApplyMole(_current, imgPos, BrushSize / 2f);
                Invalidate();
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            // Releasing the right button only ends panning and never commits an edit.
            if (e.Button == MouseButtons.Right)
            {
                _panning = false;
                Cursor = Cursors.Cross;
                return;
            }

            // Any other button release is passed to CommitMouseUp, which decides from the flags
            // set at mouse-down what to finish.
            var imgPos = ToImagePos(e.Location);
            CommitMouseUp(imgPos);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            // Forgetting the position makes OnPaint omit the brush outline.
            _lastCtrlPos = null;
            if (_panning)
            {
                _panning = false;
                Cursor = Cursors.Cross;
            }
            var dmLeave = DrawMode;
            var smLeave = SelectMode;
            // A repaint is requested only in modes that draw a cursor outline, so the stale
            // outline is erased.
            if (dmLeave == DrawMode.Mole || dmLeave == DrawMode.MoleRemove || dmLeave == DrawMode.CoverWhite || dmLeave == DrawMode.CoverBlack
                || dmLeave == DrawMode.BandWhite || dmLeave == DrawMode.BandBlack || (dmLeave == DrawMode.Mosaic && smLeave == SelectMode.Brush) || (dmLeave == DrawMode.Blur && smLeave == SelectMode.Brush))
                Invalidate();
        }

        // ===== API 経由のマウスイベント処理 =====

        // クライアント座標（整数）を受け取る
        public void HandleMouseMove(int clientX, int clientY)
        {
            // Takes integer client coordinates and converts them to image space once for every
            // branch below.
            var ctrlPoint = new PointF(clientX, clientY);
            var imgPos = ToImagePos(ctrlPoint);
            var dm = DrawMode;
            var sm = SelectMode;

            // ブラシモード
            if (dm == DrawMode.Mosaic && sm == SelectMode.Brush && _painting)
            {
                // When this is reached during a mosaic brush stroke, the stroke ends the same way
                // as in CommitMouseUp: the flag is cleared, the snapshot released and
                // ImageModified raised.
                _painting = false;
                _brushSnapshot?.Dispose();
                _brushSnapshot = null;
                Invalidate();
                ImageModified?.Invoke(this, EventArgs.Empty);
                return;
            }

            if (dm == DrawMode.Mosaic || dm == DrawMode.CoverWhite || dm == DrawMode.CoverBlack || dm == DrawMode.Blur)
            {
                if (_selecting)
                {
                    // Free mode appends every move, so the lasso's density follows the pointer's
                    // event rate.
                    if (sm == SelectMode.Free)
                    {
                        _lassoPoints.Add(imgPos);
                        // Snapping is tested only after more than ten points, so the stroke must
                        // leave the start before it can close. The distance is measured in control
                        // pixels, so the 20-pixel snap radius is the same on screen at any zoom.
                        if (_lassoPoints.Count > 10)
                        {
                            // コントロール座標でスナップ判定（始点から SnapDistPx 以内）
                            var startCtrl = ToCtrlPos(_lassoPoints[0]);
                            float sdx = clientX - startCtrl.X;
                            float sdy = clientY - startCtrl.Y;
                            _lassoSnapped = Math.Sqrt(sdx * sdx + sdy * sdy) <= SnapDistPx;
                        }
                        else
                        {
                            _lassoSnapped = false;
                        }
                    }
                    else
                    {
                        // Rect mode keeps only the latest corner; _rectStart holds the other one.
                        _lassoPoints.Clear();
                        _lassoPoints.Add(imgPos); // 矩形：終点のみ保持
                    }
                    Invalidate();
                    return;
                }
            }

            if (dm == DrawMode.Mole || dm == DrawMode.MoleRemove)
            {
                if (_painting)
                {
                    float brushR = BrushSize / 2f;
                    // Dabs are spaced at 30% of the radius, not the diameter. BrushSize 6 gives
                    // radius 3 and step 0.9, so a 5-pixel move gives ceil(5 / 0.9) = 6 dabs. A
                    // zero-length move still gives one dab at the previous point.
                    float step = brushR * 0.3f;
                    float dx = imgPos.X - _prevPoint.X;
                    float dy = imgPos.Y - _prevPoint.Y;
                    float dist = (float)Math.Sqrt(dx * dx + dy * dy);
                    int cnt = Math.Max(1, (int)Math.Ceiling(dist / step));
                    for (int i = 1; i <= cnt; i++)
                    {
                        float t = (float)i / cnt;
                        var interp = new PointF(_prevPoint.X + dx * t, _prevPoint.Y + dy * t);
                        if (dm == DrawMode.MoleRemove)
                            MosaicEngine.ApplyMoleRemove(_current!, interp, brushR);
                        else
                            MosaicEngine.ApplyMole(_current!, interp, brushR);
                    }
                    _prevPoint = imgPos;
                    Invalidate();
                    return;
                }
            }
            else if (dm == DrawMode.CoverWhite || dm == DrawMode.CoverBlack)
            {
                if (_painting)
                {
                    float brushR = BrushSize / 2f;
                    float step = brushR * 0.3f;
                    float dx = imgPos.X - _prevPoint.X;
                    float dy = imgPos.Y - _prevPoint.Y;
                    float dist = (float)Math.Sqrt(dx * dx + dy * dy);
                    int cnt = Math.Max(1, (int)Math.Ceiling(dist / step));
                    // The cover brush interpolates exactly as the dot brush does, with white or
                    // black chosen by the mode.
                    var color = dm == DrawMode.CoverWhite ? Color.White : Color.Black;
                    for (int i = 1; i <= cnt; i++)
                    {
                        float t = (float)i / cnt;
                        var interp = new PointF(_prevPoint.X + dx * t, _prevPoint.Y + dy * t);
                        MosaicEngine.ApplyColorBrush(_current!, interp, brushR, color);
                    }
                    _prevPoint = imgPos;
                    Invalidate();
                    return;
                }
            }
            else if (dm == DrawMode.BandBlack || dm == DrawMode.BandWhite)
            {
                if (_bandDrawing)
                {
                    // Only the end point changes during the drag; the band is applied on release.
                    _bandEnd = imgPos;
                    Invalidate();
                    return;
                }
            }

            // ブラシ・消しブラシ・色塗りブラシ・黒帯ブラシ: カーソル追従
            if (dm == DrawMode.Mole || dm == DrawMode.MoleRemove || dm == DrawMode.CoverWhite || dm == DrawMode.CoverBlack
                || dm == DrawMode.BandWhite || dm == DrawMode.BandBlack || (dm == DrawMode.Mosaic && sm == SelectMode.Brush) || (dm == DrawMode.Blur && sm == SelectMode.Brush))
            {
                // In brush-like modes the outline position is refreshed from the API coordinates
                // as well.
                _lastCtrlPos = ctrlPoint;
                Invalidate();
            }
        }

        /// <summary>
        /// No button is passed in, so this path always commits as if the left button had been
        /// released.
        /// </summary>
        public void HandleMouseUp(int clientX, int clientY)
        {
            var imgPos = ToImagePos(new PointF(clientX, clientY));
            CommitMouseUp(imgPos);
        }

        /// <summary>
        /// Drops an in-progress selection without applying it; the undo stack and the image are
        /// unchanged.
        /// </summary>
        public void CancelSelection()
        {
            _selecting = false;
            _lassoSnapped = false;
            _lassoPoints.Clear();
            Invalidate();
        }

        // ブラシ描画の終了 + ImageModified イベント発火
        public void StopPainting()
        {
            // Ends whatever stroke _painting marks, in any mode, and raises ImageModified once.
            if (_painting)
            {
                _painting = false;
                ImageModified?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Finishes the action begun in OnMouseDown, chosen from the current modes and flags; at
        /// most one branch runs.
        /// </summary>
        void CommitMouseUp(PointF imgPos)
        {
            var dm = DrawMode;
            var sm = SelectMode;

            // ブラシ終了
            if (dm == DrawMode.Mosaic && sm == SelectMode.Brush && _painting)
            {
                // The brush snapshot is only needed during the stroke, so it is released here.
                _painting = false;
                _brushSnapshot?.Dispose();
                _brushSnapshot = null;
                Invalidate();
                ImageModified?.Invoke(this, EventArgs.Empty);
                return;
            }

            // Blurブラシ終了 → 即時反映（プレビューなし）
            if (dm == DrawMode.Blur && sm == SelectMode.Brush && _painting)
            {
                _painting = false;
                Invalidate();
                ImageModified?.Invoke(this, EventArgs.Empty);
                return;
            }

            // A mosaic selection is applied as a rectangle or a closed lasso, depending on
            // SelectMode.
            if (dm == DrawMode.Mosaic && _selecting)
            {
                _selecting = false;
                bool applied = false;
                if (sm == SelectMode.Rect)
                {
                    float rw = Math.Abs(imgPos.X - _rectStart.X);
                    float rh = Math.Abs(imgPos.Y - _rectStart.Y);
                    // Drags shorter than 2 image pixels in either direction count as clicks, so
                    // nothing is pushed or applied.
                    if (rw >= 2 && rh >= 2)
                    {
                        PushUndo();
                        // Both corners are truncated to integers. A start of (10.7, 5.2) and an
                        // end of (3.4, 8.9) give Rectangle(3, 5, 7, 3).
                        var r = new Rectangle(
                            (int)Math.Min(_rectStart.X, imgPos.X),
                            (int)Math.Min(_rectStart.Y, imgPos.Y),
                            (int)Math.Abs(imgPos.X - _rectStart.X),
                            (int)Math.Abs(imgPos.Y - _rectStart.Y));
                        MosaicEngine.ApplyRectMosaic(_current!, r, BlockSize);
                        applied = true;
                    }
                }
                else // Free
                {
                    // A lasso is applied only if it was closed by snapping and has at least ten
                    // points; otherwise it is discarded without an undo entry.
                    if (_lassoSnapped && _lassoPoints.Count >= 10)
                    {
                        PushUndo();
                        MosaicEngine.ApplyLassoMosaic(_current!, _lassoPoints, BlockSize);
                        applied = true;
                    }
                }
                // The selection data is cleared whether or not anything was applied, so the next
                // press starts fresh.
                _lassoPoints.Clear();
                _lassoSnapped = false;
                Invalidate();
                if (applied) ImageModified?.Invoke(this, EventArgs.Empty);
            }
            else if ((dm == DrawMode.CoverWhite || dm == DrawMode.CoverBlack) && _selecting)
            {
                _selecting = false;
                bool applied = false;
                // The fill color is chosen once and used by both the rectangle and the lasso fill.
                var color = dm == DrawMode.CoverWhite ? Color.White : Color.Black;
                if (sm == SelectMode.Rect)
                {
                    float rw = Math.Abs(imgPos.X - _rectStart.X);
                    float rh = Math.Abs(imgPos.Y - _rectStart.Y);
                    if (rw >= 2 && rh >= 2)
                    {
                        PushUndo();
                        var r = new Rectangle(
                            (int)Math.Min(_rectStart.X, imgPos.X),
                            (int)Math.Min(_rectStart.Y, imgPos.Y),
                            (int)Math.Abs(imgPos.X - _rectStart.X),
                            (int)Math.Abs(imgPos.Y - _rectStart.Y));
                        MosaicEngine.ApplyRectFill(_current!, r, color);
                        applied = true;
                    }
                }
                else
                {
                    if (_lassoSnapped && _lassoPoints.Count >= 10)
                    {
                        PushUndo();
                        MosaicEngine.ApplyLassoFill(_current!, _lassoPoints, color);
                        applied = true;
                    }
                }
                _lassoPoints.Clear();
                _lassoSnapped = false;
                Invalidate();
                if (applied) ImageModified?.Invoke(this, EventArgs.Empty);
            }
            else if (dm == DrawMode.Blur && _selecting)
            {
                _selecting = false;
                bool applied = false;
                if (sm == SelectMode.Rect)
                {
                    float rw = Math.Abs(imgPos.X - _rectStart.X);
                    float rh = Math.Abs(imgPos.Y - _rectStart.Y);
                    if (rw >= 2 && rh >= 2)
                    {
                        PushUndo();
                        var r = new Rectangle(
                            (int)Math.Min(_rectStart.X, imgPos.X),
                            (int)Math.Min(_rectStart.Y, imgPos.Y),
                            (int)Math.Abs(imgPos.X - _rectStart.X),
                            (int)Math.Abs(imgPos.Y - _rectStart.Y));
                        // The rectangle and lasso blur use BlurStrength, with the same 2-pixel and
                        // snap rules as the mosaic selection.
                        MosaicEngine.ApplyRectBlur(_current!, r, BlurStrength);
                        applied = true;
                    }
                }
                else
                {
                    if (_lassoSnapped && _lassoPoints.Count >= 10)
                    {
                        PushUndo();
                        MosaicEngine.ApplyLassoBlur(_current!, _lassoPoints, BlurStrength);
                        applied = true;
                    }
                }
                _lassoPoints.Clear();
                _lassoSnapped = false;
                Invalidate();
                if (applied) ImageModified?.Invoke(this, EventArgs.Empty);
            }
            else if ((dm == DrawMode.BandBlack || dm == DrawMode.BandWhite) && _bandDrawing)
            {
                _bandDrawing = false;
                float dx = _bandEnd.X - _bandStart.X;
                float dy = _bandEnd.Y - _bandStart.Y;
                // Bands shorter than 2 image pixels are dropped without an undo entry, and the
                // repaint only removes the preview.
                if ((float)Math.Sqrt(dx * dx + dy * dy) >= 2)
                {
                    PushUndo();
                    var color = dm == DrawMode.BandWhite ? Color.White : Color.Black;
                    // The band is drawn in image pixels using the unscaled BandWidth.
                    MosaicEngine.ApplyBand(_current!, _bandStart, _bandEnd, BandWidth, color);
                    Invalidate();
                    ImageModified?.Invoke(this, EventArgs.Empty);
                }
                else
                {
                    Invalidate();
                }
            }
            else if (_painting && (dm == DrawMode.Mole || dm == DrawMode.MoleRemove || dm == DrawMode.CoverWhite || dm == DrawMode.CoverBlack || (dm == DrawMode.Mosaic && sm == SelectMode.Brush)))
            {
                // Ends a dot or cover brush stroke. The undo entry was pushed at mouse-down, so
                // only the flag and the event remain.
                _painting = false;
                ImageModified?.Invoke(this, EventArgs.Empty);
            }
        }

        protected override void OnResize(EventArgs e)
        {
            // GetFitScale depends on ClientSize, so the whole view is repainted at the new fit.
            base.OnResize(e);
            Invalidate();
        }

        /// <summary>
        /// Euclidean distance between two points in whatever space they share.
        /// </summary>
        static float Dist(PointF a, PointF b)
        {
            float dx = a.X - b.X, dy = a.Y - b.Y;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }
    }
}
