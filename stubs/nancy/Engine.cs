// Stand-in for Nancy (not served by NuGet here): bootstrapper, per-request container, pipelines, modules with
// {name} routes, status-code handlers, static content and the favicon.
using System.Reflection;
using Nancy.Bootstrapper;
using Nancy.Conventions;
using Nancy.ErrorHandling;
using Nancy.Responses.Negotiation;
using Nancy.TinyIoc;
using Nancy.ViewEngines;

namespace Nancy.TinyIoc
{
    public class TinyIoCContainer
    {
        private readonly Dictionary<Type, Type> _registrations = new();

        public void Register<TRegisterType, TRegisterImplementation>() where TRegisterImplementation : TRegisterType
            => _registrations[typeof(TRegisterType)] = typeof(TRegisterImplementation);

        /// <summary>
        /// Resolve only calls a public parameterless constructor, of the registered type or of T
        /// itself when nothing is registered, and gives a new object on every call. TinyIoC instead
        /// fills constructor parameters from its registrations.
        /// </summary>
        public T Resolve<T>() => (T)Activator.CreateInstance(_registrations.GetValueOrDefault(typeof(T), typeof(T)));
    }
}

namespace Nancy.Bootstrapper
{
    public interface IPipelines
    {
        /// <summary>Hooks run before routing; the first that returns a response answers the request.</summary>
        List<Func<NancyContext, Response>> BeforeRequest { get; }
        List<Action<NancyContext>> AfterRequest { get; }
    }

    public class Pipelines : IPipelines
    {
        public List<Func<NancyContext, Response>> BeforeRequest { get; } = new();
        public List<Action<NancyContext>> AfterRequest { get; } = new();
    }
}

namespace Nancy.ErrorHandling
{
    public interface IStatusCodeHandler
    {
        bool HandlesStatusCode(HttpStatusCode statusCode, NancyContext context);
        void Handle(HttpStatusCode statusCode, NancyContext context);
    }
}

namespace Nancy.Conventions
{
    public static class StaticContentConventionBuilder
    {
        /// <summary>
        /// Only these extensions get a content type here, and any other file is sent as
        /// application/octet-stream. Nancy maps a far longer list of extensions.
        /// </summary>
        private static readonly Dictionary<string, string> Types = new()
        {
            [".css"] = "text/css", [".png"] = "image/png", [".js"] = "application/javascript", [".txt"] = "text/plain", [".html"] = "text/html",
        };

        /// <summary>A file below root/folder for a path /folder/..., else null.</summary>
        public static Response Serve(string path, string root, string folder)
        {
            if (!path.StartsWith("/" + folder + "/", StringComparison.OrdinalIgnoreCase))
                return null;
            var dir = Path.GetFullPath(Path.Combine(root, folder)) + "/";
            var file = Path.GetFullPath(Path.Combine(dir, path[(folder.Length + 2)..]));
            if (!file.StartsWith(dir) || !File.Exists(file))
                return HttpStatusCode.NotFound;
            return Response.FromBytes(File.ReadAllBytes(file), Types.GetValueOrDefault(Path.GetExtension(file).ToLowerInvariant(), "application/octet-stream"));
        }
    }
}

namespace Nancy
{
    public abstract class NancyModule
    {
        internal readonly List<(string Method, string[] Segments, Func<dynamic, object> Action)> Routes = new();
        private readonly string _modulePath;

        protected NancyModule() : this("") { }
        protected NancyModule(string modulePath) { _modulePath = modulePath.TrimEnd('/'); }

        public NancyContext Context { get; internal set; }
        public Request Request => Context.Request;
        public List<Func<NancyContext, Response>> Before { get; } = new();
        internal IViewFactory ViewFactory { get; set; }

        /// <summary>View["name", model]: the view from the Views folder rendered with the model.</summary>
        public ViewRenderer View => new(this);

        public void Get(string path, Func<dynamic, object> action) => Routes.Add(("GET", Split(_modulePath + path), action));
        public void Post(string path, Func<dynamic, object> action) => Routes.Add(("POST", Split(_modulePath + path), action));

        internal static string[] Split(string path) => path.Split('/', StringSplitOptions.RemoveEmptyEntries);

        public class ViewRenderer
        {
            private readonly NancyModule _module;
            internal ViewRenderer(NancyModule module) { _module = module; }
            public Negotiator this[string viewName, object model = null]
                => new(_module.ViewFactory.RenderView(viewName, model, new ViewLocationContext { Context = _module.Context }));
        }
    }

    public class DefaultNancyBootstrapper
    {
        private Type[] _modules;
        private IStatusCodeHandler[] _statusCodeHandlers;
        private readonly IViewFactory _viewFactory = new DefaultViewFactory();

        protected virtual byte[] FavIcon => null;
        protected virtual void ConfigureApplicationContainer(TinyIoCContainer container) { }
        protected virtual void ConfigureRequestContainer(TinyIoCContainer container, NancyContext context) { }
        protected virtual void RequestStartup(TinyIoCContainer requestContainer, IPipelines pipelines, NancyContext context) { }

        /// <summary>Finds the application's modules and status-code handlers in the bootstrapper's assembly.</summary>
        internal void Initialise()
        {
            // The container passed here is dropped right after the call, so registrations made in
            // ConfigureApplicationContainer reach no request. In Nancy each request container is a
            // child of the application container and resolves through it.
            ConfigureApplicationContainer(new TinyIoCContainer());
            var types = GetType().Assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract).ToArray();
            _modules = types.Where(t => t.IsSubclassOf(typeof(NancyModule))).ToArray();
            // A handler's first constructor gets the view factory for an IViewFactory parameter
            // and null for every other parameter. Nancy resolves such handlers, with all their
            // dependencies, from its container.
            _statusCodeHandlers = types.Where(t => typeof(IStatusCodeHandler).IsAssignableFrom(t))
                .Select(t => (IStatusCodeHandler)t.GetConstructors()[0].Invoke(t.GetConstructors()[0].GetParameters()
                    .Select(p => p.ParameterType == typeof(IViewFactory) ? _viewFactory : null).ToArray()))
                .ToArray();
        }

        internal void Handle(NancyContext context)
        {
            if (context.Request.Path == "/favicon.ico" && FavIcon is byte[] icon)
                context.Response = Response.FromBytes(icon, "image/vnd.microsoft.icon");
            else
                context.Response = StaticContentConventionBuilder.Serve(context.Request.Path, AppDomain.CurrentDomain.BaseDirectory, "Content") ?? Route(context);
            foreach (var handler in _statusCodeHandlers)
                if (handler.HandlesStatusCode(context.Response.StatusCode, context))
                    handler.Handle(context.Response.StatusCode, context);
        }

        private Response Route(NancyContext context)
        {
            var container = new TinyIoCContainer();
            ConfigureRequestContainer(container, context);
            var pipelines = new Pipelines();
            RequestStartup(container, pipelines, context);
            context.Response = pipelines.BeforeRequest.Select(hook => hook(context)).FirstOrDefault(r => r != null) ?? Invoke(context);
            foreach (var hook in pipelines.AfterRequest)
                hook(context);
            return context.Response;
        }

        /// <summary>The matching route with the fewest captures, run after its module's Before hooks.</summary>
        private Response Invoke(NancyContext context)
        {
            var method = context.Request.Method == "HEAD" ? "GET" : context.Request.Method;
            var segments = NancyModule.Split(context.Request.Path);
            var match = _modules.Select(t => (NancyModule)Activator.CreateInstance(t))
                .SelectMany(m => m.Routes.Select(r => (Module: m, Route: r, Args: Match(r.Segments, segments))))
                .Where(x => x.Route.Method == method && x.Args != null)
                .OrderBy(x => x.Route.Segments.Count(s => s.StartsWith('{')))
                .FirstOrDefault();
            if (match.Module == null)
                return HttpStatusCode.NotFound;
            match.Module.Context = context;
            match.Module.ViewFactory = _viewFactory;
            return match.Module.Before.Select(hook => hook(context)).FirstOrDefault(r => r != null) ?? ToResponse(match.Route.Action(match.Args));
        }

        private static DynamicDictionary Match(string[] pattern, string[] segments)
        {
            if (pattern.Length != segments.Length)
                return null;
            var args = new DynamicDictionary();
            for (int i = 0; i < pattern.Length; i++)
            {
                if (pattern[i].StartsWith('{'))
                    args[pattern[i].Trim('{', '}')] = segments[i];
                else if (!pattern[i].Equals(segments[i], StringComparison.OrdinalIgnoreCase))
                    return null;
            }
            return args;
        }

        /// <summary>
        /// Any result other than these four kinds throws here. Nancy instead negotiates other
        /// return values, for example by serialising a model to JSON.
        /// </summary>
        private static Response ToResponse(object result) => result switch
        {
            Response r => r,
            Negotiator n => n.Response,
            HttpStatusCode c => c,
            string s => s,
            _ => throw new InvalidOperationException($"Route returned {result?.GetType().Name ?? "null"}"),
        };
    }
}
