/*
 * Defines the shared mode enums and the startup path. Main first opts the process into DPI
 * awareness, then enables visual styles. It filters the command line down to at most one existing
 * image file with a supported extension, and runs MainForm with that path or null.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace ManualMosaicRetake
{
    /// <summary>保存先モード</summary>
    public enum SaveDestMode
    {
        SameFolder,       // 同じフォルダに上書き（同名）
        SiblingFolder,    // 同じ階層に末尾ワード付きフォルダを作成
        SubFolder,        // 元のフォルダのサブフォルダ
    }

    /// <summary>保存時のファイル名モード</summary>
    public enum SaveNameMode
    {
        SameName,         // 元のファイル名と同じ
        AppendSuffix,     // 末尾に任意ワードを付ける
    }

    /// <summary>選択モード</summary>
    public enum SelectMode
    {
        Rect,    // 四角選択
        Free,    // 自由選択
        Brush,   // ブラシ
    }

    /// <summary>作業モード</summary>
    public enum DrawMode
    {
        Mosaic,       // モザイク
        Mole,         // ●
        MoleRemove,   // ●除去
        CoverWhite,   // 白塗り潰し
        CoverBlack,   // 黒塗り潰し
        BandWhite,    // 白帯
        BandBlack,    // 黒帯
        Blur,         // ぼかし
    }

    /// <summary>
    /// アプリケーション エントリポイント。
    /// 高DPI対応として SetProcessDpiAwareness を最初に呼ぶ。
    /// </summary>
    internal static class Program
    {
        // 対応する画像の拡張子（起動時の引数とフォルダ一覧で共通）
        internal static readonly string[] ImageExts = { ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tiff", ".tif", ".webp" };

        // SetProcessDpiAwareness は最初に呼ばれなければならない
        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetProcessDPIAware();

        /// <summary>
        /// When shcore.dll or this entry point cannot be loaded, the call throws, and Main relies
        /// on that exception to fall back to SetProcessDPIAware.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("shcore.dll", SetLastError = true)]
        private static extern int SetProcessDpiAwareness(int value);

        [STAThread]
        private static void Main(string[] args)
        {
            try
            {
                // Value 2 requests per-monitor awareness. The returned HRESULT is not checked, so
                // only a thrown exception triggers the fallback below.
                SetProcessDpiAwareness(2); // PER_MONITOR_AWARE
            }
            catch
            {
                try
                {
                    // Requests the older system-wide DPI awareness. If this also throws, the
                    // exception is swallowed and startup continues without any DPI call
                    // succeeding.
                    SetProcessDPIAware();
                }
                catch { }
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // 起動時画像指定：D&D またはコマンドライン（先頭の引数のみ採用）
            string initialFile = null;
            // Only args[0] is considered and extra arguments are ignored. ToLower makes the
            // extension match case-insensitive: photo.PNG yields .png, which is in ImageExts, so
            // it is opened. A .txt file or a missing path leaves initialFile null, and MainForm
            // starts without an image.
            if (args != null && args.Length > 0 && File.Exists(args[0]))
            {
                string ext = Path.GetExtension(args[0]).ToLower();
                if (Array.IndexOf(ImageExts, ext) >= 0)
                {
                    initialFile = args[0];
                }
            }
            Application.Run(new MainForm(initialFile));
        }
    }
}
