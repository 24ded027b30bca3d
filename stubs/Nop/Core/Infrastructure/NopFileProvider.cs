// Stand-in for nopCommerce (Nop.Core.Infrastructure): file paths relative to the application root.
namespace Nop.Core.Infrastructure;

public partial interface INopFileProvider
{
    /// <summary>Physical path of a virtual path such as "~/Logs/x.log"</summary>
    string MapPath(string path);

    string GetFileName(string path);
}

public partial class NopFileProvider : INopFileProvider
{
    public NopFileProvider(string rootPath)
    {
        Root = Path.GetFullPath(rootPath);
    }

    public string Root { get; }

    public virtual string MapPath(string path)
    {
        path = (path ?? string.Empty).TrimStart('~').TrimStart('/', '\\').Replace('/', Path.DirectorySeparatorChar);
        return Path.Combine(Root, path);
    }

    public virtual string GetFileName(string path) => Path.GetFileName(path);
}
