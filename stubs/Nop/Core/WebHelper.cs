// Stand-in for nopCommerce (Nop.Core): facts about the current HTTP request.
using Microsoft.AspNetCore.Http;

namespace Nop.Core;

public partial interface IWebHelper
{
    /// <summary>"scheme://host/" of the current request, empty outside a request</summary>
    string GetStoreLocation();

    /// <summary>IP address of the caller, empty outside a request</summary>
    string GetCurrentIpAddress();
}

public partial class WebHelper : IWebHelper
{
    private readonly IHttpContextAccessor _httpContextAccessor;

    public WebHelper(IHttpContextAccessor httpContextAccessor)
    {
        _httpContextAccessor = httpContextAccessor;
    }

    public virtual string GetStoreLocation()
    {
        var request = _httpContextAccessor.HttpContext?.Request;
        if (request is null || !request.Host.HasValue)
            return string.Empty;

        return $"{request.Scheme}://{request.Host}{request.PathBase}/";
    }

    public virtual string GetCurrentIpAddress()
    {
        var address = _httpContextAccessor.HttpContext?.Connection.RemoteIpAddress;
        if (address is null)
            return string.Empty;

        return (address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address).ToString();
    }
}
