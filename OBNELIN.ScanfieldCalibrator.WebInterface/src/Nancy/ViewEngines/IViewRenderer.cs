/*
 * Declares one contract that turns a request context, a view name and an optional model into a
 * Response.
 */
namespace Nancy.ViewEngines;

public interface IViewRenderer
{
    Response RenderView(NancyContext context, string viewName, object model = null);
}
