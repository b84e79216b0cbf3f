/*
 * Compares a remote JSON version descriptor with this program's own version and, with the user's
 * consent, downloads and launches the installer it points to. CheckForUpdateAsync drives the flow:
 * it fetches the descriptor, compares versions, asks the user, then hands off to
 * DownloadAndInstallUpdateAsync. One HttpClient is shared by the descriptor fetch and the
 * download, and only Dispose releases it. All results and errors are reported through message
 * boxes.
 */
using System;
using System.Net.Http;
using System.Windows.Forms;
using Newtonsoft.Json;
using System.IO;
using System.Threading.Tasks;
using RenlaTor.Models;

namespace RenlaTor.Services
{
    public class UpdateService
    {
        /// <summary>
        /// Shared by the version check and the installer download, so its timeout governs both.
        /// </summary>
        private readonly HttpClient _httpClient;

        public UpdateService()
        {
            _httpClient = new HttpClient();
            // With GetAsync buffering the whole body, a download that takes longer than 30 seconds
            // is cancelled and ends in the download error box.
            _httpClient.Timeout = TimeSpan.FromSeconds(30);
        }

        /// <summary>
        /// When showNoUpdateMessage is false the check is silent unless a newer version exists:
        /// fetch failures, an up-to-date result and exceptions show nothing. Pass true for a
        /// user-initiated check.
        /// </summary>
        public async Task CheckForUpdateAsync(bool showNoUpdateMessage = false)
        {
            try
            {
                var versionInfo = await GetServerVersionInfoAsync();
                
                // Null means the fetch or the JSON parse failed, or the body was the JSON literal
                // null.
                if (versionInfo == null)
                {
                    if (showNoUpdateMessage)
                    {
                        MessageBox.Show("Không thể kiểm tra cập nhật. Vui lòng thử lại sau.", 
                            "Kiểm tra cập nhật", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    return;
                }

                var currentVersion = GetCurrentVersion();
                // Version.Parse throws on null or on malformed text such as "2" or "1.2-beta";
                // that lands in the catch below and stays silent in the default mode.
                var serverVersion = Version.Parse(versionInfo.Version);

                if (serverVersion > currentVersion)
                {
                    var result = MessageBox.Show(
                        $"Phiên bản hiện tại: {currentVersion}\nPhiên bản mới: {versionInfo.Version}\n\nGhi chú:\n{versionInfo.ReleaseNotes}\n\nBạn có muốn tải về và cập nhật không?",
                        "CÓ PHIÊN BẢN MỚI",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Information);

                    if (result == DialogResult.Yes)
                    {
                        // The download method catches its own errors, so they never reach the
                        // catch below.
                        await DownloadAndInstallUpdateAsync(versionInfo);
                    }
                }
                else if (showNoUpdateMessage)
                {
                    MessageBox.Show(
                        $"Bạn đang sử dụng phiên bản mới nhất: {currentVersion}",
                        "Kiểm tra cập nhật",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                if (showNoUpdateMessage)
                {
                    MessageBox.Show($"Lỗi khi thực thi cập nhật: {ex.Message}", "Lỗi", 
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// The environment variable RENLATOR_UPDATE_URL overrides the built-in address. Any
        /// exception is written to the console and turned into null.
        /// </summary>
        private async Task<VersionInfo> GetServerVersionInfoAsync()
        {
            try
            {
                var json = await _httpClient.GetStringAsync(Environment.GetEnvironmentVariable("RENLATOR_UPDATE_URL") ?? "https://updates.signer-service.example/digital-signature/version.json");
                return JsonConvert.DeserializeObject<VersionInfo>(json);
            }
            catch(Exception ex) {
            Console.WriteLine(ex);
                return null;
            }
        }

        /// <summary>
        /// Prefers the file version resource. If that text is empty or does not parse, for example
        /// "1.2.3 beta", it falls back to the assembly version and then to 1.0.0.0.
        /// </summary>
        private Version GetCurrentVersion()
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            var fileVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(assembly.Location);
            
            if (!string.IsNullOrEmpty(fileVersion.FileVersion))
            {
                if (Version.TryParse(fileVersion.FileVersion, out Version version))
                {
                    return version;
                }
            }
            
            return assembly.GetName().Version ?? new Version("1.0.0.0");
        }

        public string GetCurrentVersionString()
        {
            return GetCurrentVersion().ToString();
        }

        private async Task DownloadAndInstallUpdateAsync(VersionInfo versionInfo)
        {
            try
            {
                // Leaving the using block disposes the progress window, so it closes whether the
                // download succeeds or throws.
                using (var progressForm = new Form())
                {
                    progressForm.Text = "Đang tải cập nhật...";
                    progressForm.Size = new System.Drawing.Size(400, 150);
                    progressForm.StartPosition = FormStartPosition.CenterScreen;
                    progressForm.FormBorderStyle = FormBorderStyle.FixedDialog;
                    progressForm.MaximizeBox = false;
                    progressForm.MinimizeBox = false;

                    var progressBar = new ProgressBar
                    {
                        Style = ProgressBarStyle.Marquee,
                        Dock = DockStyle.Bottom
                    };

                    var label = new Label
                    {
                        Text = "Đang tải về bản cập nhật...",
                        Dock = DockStyle.Fill,
                        TextAlign = System.Drawing.ContentAlignment.MiddleCenter
                    };

                    progressForm.Controls.Add(label);
                    progressForm.Controls.Add(progressBar);
                    progressForm.Show();
                    // Show is non-modal and the next work is awaited, so DoEvents lets the window
                    // paint first.
                    Application.DoEvents();

                    // Tải file cập nhật hệ thống (MSI hoặc EXE)
                    var fileExtension = Path.GetExtension(versionInfo.DownloadUrl);
                    var fileName = $"CyvaraSignUpdate_{versionInfo.Version}{fileExtension}";
                    var tempPath = Path.Combine(Path.GetTempPath(), fileName);
                    
                    using (var response = await _httpClient.GetAsync(versionInfo.DownloadUrl))
                    {
                        // A non-success status throws here, before any file is created, and leads
                        // to the error box below.
                        response.EnsureSuccessStatusCode();
                        // File.Create overwrites an earlier download of the same version left in
                        // the temp folder.
                        using (var fileStream = File.Create(tempPath))
                        {
                            await response.Content.CopyToAsync(fileStream);
                        }
                    }

                    var installResult = MessageBox.Show(
                        "Tải về hoàn tất! Ứng dụng sẽ được đóng để tiến hành cài đặt bản cập nhật.\n\nBạn có muốn tiếp tục không?",
                        "Cài đặt cập nhật",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question);

                    if (installResult == DialogResult.Yes)
                    {
                        var processInfo = new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = tempPath,
                            UseShellExecute = true
                        };

                        // ToLower makes ".MSI" match too. Other extensions are opened directly
                        // through the shell.
                        if (fileExtension.ToLower() == ".msi")
                        {
                            processInfo.FileName = "msiexec.exe";
                            processInfo.Arguments = $"/i \"{tempPath}\" /qb"; // Quiet install Basic UI
                        }

                        // Start does not wait for the installer; the application exits right after
                        // launching it.
                        System.Diagnostics.Process.Start(processInfo);
                        Application.Exit();
                    }
                    else
                    {
                        // Nếu người dùng không cài đặt, xóa file vừa tải về
                        try { File.Delete(tempPath); } catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Lỗi khi tải về cập nhật: {ex.Message}", "Lỗi",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// After this the shared client is disposed, and any further check or download on this
        /// instance will fail.
        /// </summary>
        public void Dispose()
        {
            _httpClient?.Dispose();
        }
    }
}
