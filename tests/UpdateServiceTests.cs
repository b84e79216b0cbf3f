/*
 * Drives the update check end to end against a local HTTP listener on a free loopback port. The
 * listener serves the version JSON each test sets, plus a three-byte installer. Each check is
 * posted to one shared STA thread that runs a message loop. Meanwhile the test thread polls the
 * open forms for the message box, reads its caption and text, and answers it like a user would.
 * Each test then waits up to ten seconds for the check task to finish.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using RenlaTor.Services;
using Xunit;

// The test thread waits for the check that runs on the UI thread.
#pragma warning disable xUnit1031

namespace RenlaTor.Tests
{
    public class UpdateServiceTests : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// Request paths in arrival order; ServeAsync adds to this list from pool threads under a
        /// lock.
        /// </summary>
        private readonly List<string> _asked = new List<string>();
        private readonly string _url = $"http://127.0.0.1:{FreePort()}/";
        /// <summary>
        /// Body served for /version.json; each test sets it before starting a check.
        /// </summary>
        private string _versionJson;

        public UpdateServiceTests()
        {
            _listener.Prefixes.Add(_url);
            _listener.Start();
            // The variable is process-wide, so every test instance sets it again for its own port.
            Environment.SetEnvironmentVariable("RENLATOR_UPDATE_URL", _url + "version.json");
            // Not awaited; the loop runs until Dispose closes the listener.
            Task.Run(ServeAsync);
        }

        public void Dispose()
        {
            _listener.Close();
        }

        [Fact]
        public void NothingNewerShowsTheCurrentVersion()
        {
            _versionJson = "{\"Version\":\"0.9.0\"}";
            var check = StartCheck(true);

            Assert.Equal(("Kiểm tra cập nhật", "Bạn đang sử dụng phiên bản mới nhất: 1.0.0.0"), Answer(DialogResult.OK));
            Assert.True(check.Wait(10000));
            Assert.Equal("1.0.0.0", new UpdateService().GetCurrentVersionString());
        }

        [Fact]
        public void UnreachableServerWarnsOnlyWhenAsked()
        {
            // A new free port with nothing listening, so the request fails.
            Environment.SetEnvironmentVariable("RENLATOR_UPDATE_URL", $"http://127.0.0.1:{FreePort()}/version.json");

            var check = StartCheck(true);
            Assert.Equal(("Kiểm tra cập nhật", "Không thể kiểm tra cập nhật. Vui lòng thử lại sau."), Answer(DialogResult.OK));
            Assert.True(check.Wait(10000));

            // With false, no box may appear; an unanswered modal box would block the check, and
            // Wait would return false.
            Assert.True(StartCheck(false).Wait(10000));
        }

        [Fact]
        public void UnreadableVersionShowsAnError()
        {
            // Not a version number, so the check ends in the error dialog instead of a comparison.
            _versionJson = "{\"Version\":\"abc\"}";
            var check = StartCheck(true);

            var dialog = Answer(DialogResult.OK);
            Assert.Equal("Lỗi", dialog.Caption);
            Assert.StartsWith("Lỗi khi thực thi cập nhật", dialog.Text);
            Assert.True(check.Wait(10000));
        }

        [Fact]
        public void NewerVersionIsDownloadedOnlyWhenAccepted()
        {
            var tempPath = Path.Combine(Path.GetTempPath(), "CyvaraSignUpdate_2.1.0.msi");
            _versionJson = $"{{\"Version\":\"2.1.0\",\"ReleaseNotes\":\"Sửa lỗi ký số\",\"DownloadUrl\":\"{_url}setup.msi\"}}";

            var check = StartCheck();
            var prompt = Answer(DialogResult.No);
            Assert.Equal("CÓ PHIÊN BẢN MỚI", prompt.Caption);
            Assert.Contains("1.0.0.0", prompt.Text);
            Assert.Contains("2.1.0", prompt.Text);
            Assert.Contains("Sửa lỗi ký số", prompt.Text);
            Assert.True(check.Wait(10000));
            Assert.DoesNotContain("/setup.msi", _asked);

            check = StartCheck();
            // Accepting fetches the three-byte installer, then the install prompt that follows is
            // declined.
            Answer(DialogResult.Yes);
            Assert.Equal("Cài đặt cập nhật", Answer(DialogResult.No).Caption);
            Assert.Contains("/setup.msi", _asked);
            Assert.True(check.Wait(10000));
            Assert.False(File.Exists(tempPath));
        }

        [Fact]
        public void MissingInstallerShowsADownloadError()
        {
            // ServeAsync returns 404 for missing.msi, so the download fails.
            _versionJson = $"{{\"Version\":\"2.1.0\",\"DownloadUrl\":\"{_url}missing.msi\"}}";
            var check = StartCheck();

            Answer(DialogResult.Yes);
            var dialog = Answer(DialogResult.OK);
            Assert.Equal("Lỗi", dialog.Caption);
            Assert.StartsWith("Lỗi khi tải về cập nhật", dialog.Text);
            Assert.True(check.Wait(10000));
        }

        // One STA thread with a message loop, as the program's UI thread: Mono's
        // WindowsFormsSynchronizationContext posts to the thread that first made one.
        private static readonly SynchronizationContext UiThread = StartUiThread();

        /// <summary>
        /// Blocks until the thread has made its context. The form-less Application.Run keeps the
        /// loop alive, and IsBackground lets the process exit anyway.
        /// </summary>
        private static SynchronizationContext StartUiThread()
        {
            var ready = new TaskCompletionSource<SynchronizationContext>();
            var thread = new Thread(() =>
            {
                var context = new WindowsFormsSynchronizationContext();
                SynchronizationContext.SetSynchronizationContext(context);
                ready.SetResult(context);
                Application.Run();
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return ready.Task.Result;
        }

        private static Task StartCheck(bool showNoUpdateMessage = false)
        {
            var check = new TaskCompletionSource<Task>();
            // Runs the check on the UI thread so its message boxes belong to that loop; Unwrap
            // yields a task that completes when the check itself does.
            UiThread.Post(state => check.SetResult(new UpdateService().CheckForUpdateAsync(showNoUpdateMessage)), null);
            return check.Task.Unwrap();
        }

        // Waits for the message box that is shown, and answers it as a user would.
        private static (string Caption, string Text) Answer(DialogResult answer)
        {
            // Polls every 50 ms for up to 10000 ms, which is 200 tries, then times out.
            for (var waited = 0; waited < 10000; waited += 50)
            {
                // Requiring DialogResult.None skips a box already answered but not yet closed, so
                // the next call finds the following box.
                var form = Application.OpenForms.Cast<Form>().FirstOrDefault(f =>
                    f.Visible && f.DialogResult == DialogResult.None && f.GetType().FullName == "System.Windows.Forms.MessageBox+MessageBoxForm");
                if (form != null)
                {
                    // Runs on the form's own thread; setting DialogResult closes the modal box
                    // with that answer.
                    return ((string, string))form.Invoke((Func<(string, string)>)(() =>
                    {
                        // The message text is read from a private field, while the caption comes
                        // from form.Text.
                        var text = (string)form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                        form.DialogResult = answer;
                        return (form.Text, text);
                    }));
                }
                Thread.Sleep(50);
            }
            throw new TimeoutException("No message box was shown.");
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                var path = context.Request.Url.AbsolutePath;
                lock (_asked) _asked.Add(path);
                // /version.json gets _versionJson as UTF-8 and /setup.msi gets bytes 1, 2, 3; any
                // other path gets null.
                var body = path == "/version.json" ? Encoding.UTF8.GetBytes(_versionJson) : path == "/setup.msi" ? new byte[] { 1, 2, 3 } : null;
                if (body == null)
                    context.Response.StatusCode = 404;
                else
                    context.Response.OutputStream.Write(body, 0, body.Length);
                // Sends the response, including an empty 404.
                context.Response.Close();
            }
        }

        private static int FreePort()
        {
            // Port 0 makes the system pick an unused port, which is read and then released for the
            // caller.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
