/*
 * Holds the program's settings as public static properties with defaults, fills them from
 * settings.xml beside the executable the first time any member is touched, and writes them back
 * with Save(). Loading and saving both use reflection over every public static property. An XML
 * element name must therefore equal a property name, and adding a public static property adds it
 * to the file with no other change.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace ManualMosaicRetake
{
    /// <summary>
    /// アプリ設定。実行ファイルと同じフォルダの settings.xml に、プロパティ名をキーとして保存する。
    /// 初回使用時に読み込み、Save() で書き込む。
    /// </summary>
    public static class AppSettings
    {
        /// <summary>
        /// Resolved once from the assembly's folder, so the settings file sits with the executable
        /// whatever the current directory is.
        /// </summary>
        static readonly string FilePath =
            Path.Combine(Path.GetDirectoryName(typeof(AppSettings).Assembly.Location), "settings.xml");

        // ── 保存先 ──（既定は元画像を上書きしない別フォルダ保存）
        public static SaveDestMode SaveDest { get; set; } = SaveDestMode.SiblingFolder;
        public static string FolderSuffix { get; set; } = "_mosaic";
        public static string SubFolderSuffix { get; set; } = "";
        public static SaveNameMode SaveName { get; set; } = SaveNameMode.SameName;
        public static string FileSuffix { get; set; } = "_mosaic";

        // ── 作業フォルダ ──
        public static string WorkFolder { get; set; } = "";

        // ── 外部アプリ連動（色は ARGB の int） ──
        public static string ExternalApp1Path { get; set; } = "";
        public static string ExternalApp1Name { get; set; } = "外部アプリ1";
        public static int ExternalApp1Color { get; set; } = Color.FromArgb(70, 70, 70).ToArgb();
        public static string ExternalApp2Path { get; set; } = "";
        public static string ExternalApp2Name { get; set; } = "外部アプリ2";
        public static int ExternalApp2Color { get; set; } = Color.FromArgb(70, 70, 70).ToArgb();
        public static string ExternalApp3Path { get; set; } = "";
        public static string ExternalApp3Name { get; set; } = "外部アプリ3";
        public static int ExternalApp3Color { get; set; } = Color.FromArgb(70, 70, 70).ToArgb();

        // ── アップデート確認 ──
        public static bool CheckUpdateOnStartup { get; set; } = true;
        // 最新バージョンを返すアドレス（設定画面には出さず、settings.xml で指定する）
        public static string UpdateUrl { get; set; } = "";

        /// <summary>
        /// Rebuilt on each access. FilePath is a field and Items is private, so neither is ever
        /// saved or loaded.
        /// </summary>
        static PropertyInfo[] Items => typeof(AppSettings).GetProperties(BindingFlags.Public | BindingFlags.Static);

        /// <summary>
        /// Field and property initializers run before this body, so every default is already set
        /// and a stored value only replaces it.
        /// </summary>
        static AppSettings()
        {
            // ファイルが無い・キーが無い場合は既定値。読めないファイルも既定値のまま起動する。
            try
            {
                if (!File.Exists(FilePath)) return;
                var root = XDocument.Load(FilePath).Root;
                foreach (var p in Items)
                {
                    // A missing element casts to null and keeps the default. Enum values are
                    // stored by member name, for example SiblingFolder. A bad value throws into
                    // the catch below, which leaves the properties already assigned as read and
                    // the rest at their defaults.
                    var v = (string)root.Element(p.Name);
                    if (v == null) continue;
                    p.SetValue(null, p.PropertyType.IsEnum
                        ? Enum.Parse(p.PropertyType, v)
                        : Convert.ChangeType(v, p.PropertyType, CultureInfo.InvariantCulture));
                }
            }
            catch { }
        }

        /// <summary>
        /// Replaces the whole file with a Settings root holding one element per property, each
        /// written as the value's text.
        /// </summary>
        public static void Save()
        {
            new XDocument(new XElement("Settings",
                Items.Select(p => new XElement(p.Name, p.GetValue(null))))).Save(FilePath);
        }
    }
}
