/*
 * Runs the update check against update_server.py, started with python3 on a free loopback port,
 * with AppSettings.UpdateUrl pointed at it. The server reports the version it is given. A higher
 * version is expected to give true and a message naming both versions, an equal one false, and an
 * unreachable address, an empty URL or non-version text null. The startup test opens the main form
 * and waits for a message box to learn whether the startup check spoke up.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ManualMosaicRetake;
using Xunit;

namespace ManualMosaicRetake.Tests
{
    // ジョブ15：stubs/update_server.py（更新ページの代わり）を相手にしたバージョンアップ確認
    public class UpdateTests : TestBase
    {
        [Fact]
        public async Task NewerVersionAndSameVersion()
        {
            using (Serve("1.2.0"))
            {
                var (newer, message) = await UpdateChecker.CheckAsync();
                Assert.True(newer);
                Assert.Contains("1.2.0", message);
                Assert.Contains("1.0.0", message);
            }
            using (Serve("1.0.0"))
            {
                var (newer, _) = await UpdateChecker.CheckAsync();
                Assert.False(newer);
            }
        }

        [Fact]
        public async Task UnreachableEmptyOrNonVersionIsFailure()
        {
            // FreePort hands back a port that was just released, so nothing listens there and the
            // request fails.
            AppSettings.UpdateUrl = $"http://127.0.0.1:{FreePort()}/";
            Assert.Null((await UpdateChecker.CheckAsync()).newer);
            AppSettings.UpdateUrl = "";
            Assert.Null((await UpdateChecker.CheckAsync()).newer);
            using (Serve("not-a-version"))
                Assert.Null((await UpdateChecker.CheckAsync()).newer);
        }

        [Fact]
        public void StartupCheckTellsOnlyAboutNewerVersion()
        {
            Assert.Null(OpenAndWaitForMessage());   // 起動時の失敗（アドレス未設定）は黙っている
            using (Serve("9.0.0"))
                Assert.Equal("アップデート確認", OpenAndWaitForMessage());
        }

        // メイン画面を開き、2秒以内に出たメッセージの題名を返す（出なければ null）
        static string OpenAndWaitForMessage()
        {
            string caption = null;
            Answer(() =>
            {
                using (Open(null))
                {
                    // Pumps messages for up to 40 steps of 50 ms, about two seconds, so the
                    // asynchronous check can finish and show its box; the loop stops as soon as
                    // the answer callback records a caption.
                    for (int i = 0; i < 40 && caption == null; i++) { Application.DoEvents(); Thread.Sleep(50); }
                }
            }, dlg => { caption = dlg.Text; dlg.Close(); });
            return caption;
        }

        // 更新ページの代わりを空いているポートで起動し、UpdateUrl をそこへ向ける
        static IDisposable Serve(string version)
        {
            int port = FreePort();
            // xunit は DLL を影コピーして読むので、スクリプトは元のフォルダ（CodeBase）から探す
            var script = Path.Combine(Path.GetDirectoryName(new Uri(typeof(UpdateTests).Assembly.CodeBase).LocalPath), "update_server.py");
            // UseShellExecute false starts python3 directly, with the script path quoted and the
            // version and port as plain arguments.
            var proc = Process.Start(new ProcessStartInfo("python3", $"\"{script}\" {version} {port}") { UseShellExecute = false });
            AppSettings.UpdateUrl = $"http://127.0.0.1:{port}/";
            // Waits until the server accepts a TCP connection, trying up to 100 times at 50 ms,
            // about five seconds; if it never does, the test carries on and its assertions fail.
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", port)) break; }
                catch (SocketException) { Thread.Sleep(50); }
            }
            return new Killer(proc);
        }

        /// <summary>
        /// Binding to port 0 lets the OS choose a free port, which is read back and then released
        /// for the server to use.
        /// </summary>
        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Kills the server process and waits for it to exit, so the next Serve call starts with no
        /// server of its own still running.
        /// </summary>
        sealed class Killer : IDisposable
        {
            readonly Process _proc;
            public Killer(Process proc) { _proc = proc; }
            public void Dispose() { _proc.Kill(); _proc.WaitForExit(); }
        }
    }
}
