using Nancy;
using Nancy.Security;
using OBNELIN.ScanfieldCalibrator.WebInterface.Page;

namespace OBNELIN.ScanfieldCalibrator.WebInterface
{
    /// <summary>
    /// The tabs and their actions below /secure; every route needs a login.
    /// </summary>
    public class SecureModule : NancyModule
    {
        public SecureModule() : base("/secure")
        {
            this.RequiresAuthentication();

            // An unknown page name gives no model and so the not-found page.
            Get("/{page}", args =>
            {
                PageModel model = MainModule.Pages.CreatePage((string)args.page, Context.CurrentUser.Identity.Name);
                return model == null ? HttpStatusCode.NotFound : View["Master", model];
            });
        }
    }
}
