using System;
using Nancy;
using Nancy.Authentication.Forms;
using Nancy.Extensions;
using Nancy.Responses;
using OBNELIN.ScanfieldCalibrator.WebInterface.Page;

namespace OBNELIN.ScanfieldCalibrator.WebInterface
{
    /// <summary>
    /// The pages reachable without a login: the root, login and logout.
    /// </summary>
    public class MainModule : NancyModule
    {
        /// <summary>
        /// The tabs in the order they are shown; shared by all requests.
        /// </summary>
        internal static readonly Pages Pages = new(new[] { "status", "settings", "update", "reboot" });

        public MainModule()
        {
            Get("/", _ => new RedirectResponse(Context.ToFullPath("~/secure/status")));

            Get("/login", _ => View["Master", Pages.CreatePage("login", "")]);

            // A wrong pair shows the login page again with its error; RememberMe keeps the cookie for a week.
            Post("/login", _ =>
            {
                Guid? userGuid = UserDatabase.ValidateUser((string)Request.Form.Username ?? "", (string)Request.Form.Password ?? "");
                if (userGuid == null)
                {
                    PageModel model = Pages.CreatePage("login", "");
                    model.Error = true;
                    return View["Master", model];
                }
                DateTime? expiry = (string)Request.Form.RememberMe == "True" ? DateTime.Now.AddDays(7) : null;
                return this.LoginAndRedirect(userGuid.Value, expiry, "~/secure/status");
            });

            Get("/logout", _ => this.LogoutAndRedirect("~/"));
        }
    }
}
