/*
 * Opens a small window titled with the current version and checks for updates in two ways. Once
 * the window is first shown, it runs a check that stays silent when nothing is newer. The button
 * runs a check with `true`, which also reports when the installed version is already the latest.
 * Both checks share one update service, which is disposed when the window closes.
 */
using System;
using System.Windows.Forms;
using RenlaTor.Services;

namespace RenlaTor
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            // This must be called before any window is created, so it comes before the form is
            // built.
            Application.SetCompatibleTextRenderingDefault(false);

            var updateService = new UpdateService();
            var form = new Form { Text = "RenlaTor " + updateService.GetCurrentVersionString() };
            var checkButton = new Button { Text = "Kiểm tra cập nhật", Dock = DockStyle.Top };
            checkButton.Click += async (sender, e) => await updateService.CheckForUpdateAsync(true);
            form.Controls.Add(checkButton);
            form.Shown += async (sender, e) => await updateService.CheckForUpdateAsync();
            form.FormClosed += (sender, e) => updateService.Dispose();
            Application.Run(form);
        }
    }
}
