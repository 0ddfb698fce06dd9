/*
 * Fetches the first line of the text at AppSettings.UpdateUrl, parses it as a Version and compares
 * it with this assembly's version. CheckForUpdateAsync turns the result into a message box.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ManualMosaicRetake
{
    /// <summary>
    /// バージョンアップ確認。AppSettings.UpdateUrl の本文1行目を最新バージョンとして読み、
    /// 本プログラムのバージョンと比べる。
    /// </summary>
    public static class UpdateChecker
    {
        /// <summary>
        /// 確認してメッセージを表示する。manual = false（起動時）は新しい版がある時だけ知らせる。
        /// </summary>
        public static async void CheckForUpdateAsync(Form owner, bool manual)
        {
            var (newer, message) = await CheckAsync();
            // At startup only a newer version is reported. A manual check also shows the
            // up-to-date and failure messages, with failures under a warning icon.
            if (newer == true || manual)
            {
                MessageBox.Show(owner, message, "アップデート確認", MessageBoxButtons.OK,
                    newer == null ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// newer: true = 新しい版あり / false = 最新 / null = 確認失敗
        /// </summary>
        public static async Task<(bool? newer, string message)> CheckAsync()
        {
            var current = typeof(UpdateChecker).Assembly.GetName().Version;
            try
            {
                if (string.IsNullOrWhiteSpace(AppSettings.UpdateUrl))
                    return (null, "アップデート確認先が設定されていません。");
                string text;
                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
                    text = await client.GetStringAsync(AppSettings.UpdateUrl);
                // Trim removes the carriage return left by CRLF line endings.
                var first = text.Split('\n')[0].Trim();
                if (!Version.TryParse(first, out var latest))
                    return (null, "バージョン情報を読み取れませんでした: " + first);
                if (latest > current)
                    return (true, $"新しいバージョン {latest} があります。（現在のバージョン {current.ToString(3)}）");
                return (false, $"最新バージョンです。（{current.ToString(3)}）");
            }
            catch (Exception ex)
            {
                return (null, "アップデート確認に失敗しました: " + ex.Message);
            }
        }
    }
}
