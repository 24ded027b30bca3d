// Stand-in for nopCommerce (Nop.Core.Infrastructure): service resolution for code that is not injected.
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Nop.Core.Infrastructure;

public static class EngineContext
{
    public static NopEngine Current { get; } = new();
}

public partial class NopEngine
{
    /// <summary>Root service provider, set by the host at start</summary>
    public IServiceProvider ServiceProvider { get; set; }

    /// <summary>Services of the current request, else of a new scope of the root provider</summary>
    protected virtual IServiceProvider GetProvider()
    {
        var root = ServiceProvider ?? throw new NopException("The engine has no service provider yet.");
        return root.GetService<IHttpContextAccessor>()?.HttpContext?.RequestServices
            ?? root.CreateScope().ServiceProvider;
    }

    public T Resolve<T>() where T : class => (T)Resolve(typeof(T));

    public object Resolve(Type type) => GetProvider().GetRequiredService(type);
}
