using Nancy.Responses.Negotiation;

namespace Nancy.ViewEngines
{
    /// <summary>
    /// Renderer for views.
    /// </summary>
    public class DefaultViewRenderer : IViewRenderer
    {
        /// <summary>
        /// Set once in the constructor; every render call goes through this same factory.
        /// </summary>
        private readonly IViewFactory _factory;

        /// <summary>
        /// Initializes a new instance of the <see cref="DefaultViewRenderer"  /> class.
        /// </summary>
        /// <param name="factory">The view factory.</param>
        public DefaultViewRenderer(IViewFactory factory)
        {
            this._factory = factory;
        }

        /// <summary>
        /// Renders the given view.
        /// </summary>
        /// <param name="context">The current nancy context.</param>
        /// <param name="viewName">The view name.</param>
        /// <param name="model">The model to be sent to the view engine.</param>
        /// <returns>A Response intance.</returns>
        public Response RenderView(NancyContext context, string viewName, object model = null)
        {
            // Only the Nancy context is set on the location context, so view lookup works from the
            // request alone and no module path or module name is given.
            var viewLocationContext = new ViewLocationContext { Context = context };
            return this._factory.RenderView(viewName, model, viewLocationContext);
        }
    }
}
