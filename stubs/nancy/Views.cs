// Stand-in for Nancy's view engine (not served by NuGet here): views from the app's Views folder; @Model.Name is
// replaced by the model's property, @If.Model.Flag ... @EndIf and @IfNot.Model.Flag ... @EndIf keep or drop a block.
using System.Text.RegularExpressions;

namespace Nancy.ViewEngines
{
    public interface IViewFactory
    {
        Response RenderView(string viewName, dynamic model, ViewLocationContext viewLocationContext);
    }

    public class ViewLocationContext
    {
        public NancyContext Context { get; set; }
    }

    public class DefaultViewFactory : IViewFactory
    {
        public Response RenderView(string viewName, dynamic model, ViewLocationContext viewLocationContext)
        {
            var file = new[] { ".sshtml", ".html" }.Select(ext => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Views", viewName + ext)).FirstOrDefault(File.Exists)
                ?? throw new FileNotFoundException($"View '{viewName}' not found in Views");
            object m = model;
            string Value(string name) => m?.GetType().GetProperty(name)?.GetValue(m)?.ToString() ?? "";
            var text = Regex.Replace(File.ReadAllText(file), @"@If(Not)?\.Model\.(\w+)(.*?)@EndIf",
                x => (Value(x.Groups[2].Value) == "True") != x.Groups[1].Success ? x.Groups[3].Value : "", RegexOptions.Singleline);
            return Regex.Replace(text, @"@Model\.(\w+)", x => Value(x.Groups[1].Value));
        }
    }
}
