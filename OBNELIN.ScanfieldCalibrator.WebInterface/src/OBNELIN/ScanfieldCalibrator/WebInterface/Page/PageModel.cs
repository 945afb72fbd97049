namespace OBNELIN.ScanfieldCalibrator.WebInterface.Page
{
    public class PageModel
    {
        public string Username { get; private set; }

        public string Title { get; private set; }

        public string MenuContent { get; private set; }

        public string PageContent { get; private set; }

        public string CopyrightLine { get; private set; }

        public string Login { get; private set; }

        public bool Error { get; set; }

        public string ErrorContent { get; set; }

        public bool LoadScript { get; set; }

        public string ScriptName { get; set; }

        public PageModel(string username, string title, string menucontent, string pagecontent, string copyrightline, string login, string errorcontent)
        {
            Username = username;

            Title = title;

            MenuContent = menucontent;
            PageContent = pagecontent;
            CopyrightLine = copyrightline;
            Login = login;
            // Error starts false even when errorcontent is given, so callers must set it to true
            // to show the error text.
            Error = false;
            ErrorContent = errorcontent;

            LoadScript = false;
            ScriptName = "";
        }


    }
}
