using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Nancy;
using Nancy.Authentication.Forms;
using Nancy.Security;
using OBNELIN.ScanfieldCalibrator.WebInterface.Page;

namespace OBNELIN.ScanfieldCalibrator.WebInterface
{
    /// <summary>
    /// The tabs and their actions below /secure; every route needs a login.
    /// </summary>
    public class SecureModule : NancyModule
    {
        private const string LogFolder = "/home/sfc/Logs";

        public SecureModule() : base("/secure")
        {
            this.RequiresAuthentication();

            Get("/logdownload", _ =>
            {
                var archive = new MemoryStream();
                ZipFile.CreateFromDirectory(LogFolder, archive);
                var response = Response.FromBytes(archive.ToArray(), "application/zip");
                response.Headers["Content-Disposition"] = $"attachment; filename=\"sfc-logs-{DateTime.Now:yyyyMMdd-HHmmss}.zip\"";
                return response;
            });

            // An unknown page name gives no model and so the not-found page.
            Get("/{page}", args =>
            {
                PageModel model = CreatePage((string)args.page);
                return model == null ? HttpStatusCode.NotFound : View["Master", model];
            });

            Post("/settings", _ =>
            {
                var settings = new SystemSettings();
                if ((string)Request.Form.dhcp == "on")
                    settings.SetDhcp();
                else
                    settings.SetIp((string)Request.Form.ip, (string)Request.Form.nm, (string)Request.Form.gw);
                if (!string.IsNullOrEmpty((string)Request.Form.tz))
                    SystemSettings.SetTimeZone((string)Request.Form.tz);
                return View["Master", CreatePage("settings")];
            });

            // The package is saved, /tmp/updateOngoing tells the touch panel, and the device's update step runs in the
            // background writing its progress to Content/update.txt, which the "updateactive" page polls.
            Post("/update", _ =>
            {
                var upload = Request.Files.FirstOrDefault(f => f.Key == "upload");
                if (upload == null)
                    return View["Master", CreatePage("update", "No update package was selected.")];
                var package = Path.Combine("/tmp", Path.GetFileName(upload.Name));
                using (var file = File.Create(package))
                    upload.Value.CopyTo(file);
                File.WriteAllText("/tmp/updateOngoing", "");
                var update = new ProcessStartInfo("sudo") { UseShellExecute = false };
                foreach (var arg in new[] { "/opt/OBNELIN/scripts/update.sh", package, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Content", "update.txt") })
                    update.ArgumentList.Add(arg);
                Process.Start(update);
                return View["Master", CreatePage("updateactive")];
            });

            // The same reboot command the touch panel uses.
            Post("/reboot", _ =>
            {
                Process.Start("sudo", "/sbin/shutdown -r now").WaitForExit();
                return View["Master", CreatePage("reboot")];
            });

            // A new password ends every session (UserDatabase reloads its users), so a success leads to the login.
            Post("/changePwd", _ =>
            {
                var user = Context.CurrentUser.Identity.Name;
                if (UserDatabase.ValidateUser(user, (string)Request.Form.OldPwd ?? "") != null && UserDatabase.ChangePassword(user, (string)Request.Form.NewPwd ?? ""))
                    return this.LogoutAndRedirect("~/login");
                PageModel model = CreatePage("changepwd");
                model.Error = true;
                model.ErrorContent = PageBuilder.HtmlPageAppendText("Wrong old password: the password was not changed.");
                return View["Master", model];
            });
        }

        private PageModel CreatePage(string pageName, string errorMessage = null)
            => MainModule.Pages.CreatePage(pageName, Context.CurrentUser.Identity.Name, errorMessage);
    }
}
