/*
 * Lets Nancy replace every 404 response with the rendered PageNotFound view.
 */
using Nancy;
using Nancy.ErrorHandling;
using Nancy.Extensions;
using Nancy.ViewEngines;
namespace OBNELIN.ScanfieldCalibrator.WebInterface.Page
{
    public class PageNotFoundHandler : DefaultViewRenderer, IStatusCodeHandler
    {
        public PageNotFoundHandler(IViewFactory factory) : base(factory)
        {
        }

        public bool HandlesStatusCode(HttpStatusCode statusCode, NancyContext context)
        {
            return statusCode == HttpStatusCode.NotFound;
        }

        /// <summary>
        /// The view is rendered with no model. The status is set back to 404 because a freshly
        /// rendered response otherwise carries 200.
        /// </summary>
        public void Handle(HttpStatusCode statusCode, NancyContext context)
        {
            var response = RenderView(context, "PageNotFound");
            response.StatusCode = Nancy.HttpStatusCode.NotFound;
            context.Response = response;
        }

    }
}
