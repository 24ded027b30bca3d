// Stand-in for nopCommerce (Nop.Web.Framework.Mvc.Filters): permission and captcha filters.
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Security;
using Nop.Services.Security;

namespace Nop.Web.Framework.Mvc.Filters;

/// <summary>Answers 403 when the current customer lacks the permission</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
public sealed class CheckPermissionAttribute : Attribute, IAsyncAuthorizationFilter
{
    public CheckPermissionAttribute(string permission)
    {
        Permission = permission;
    }

    public string Permission { get; }

    public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
    {
        var permissionService = context.HttpContext.RequestServices.GetRequiredService<IPermissionService>();
        if (!await permissionService.AuthorizeAsync(Permission))
            context.Result = new StatusCodeResult(StatusCodes.Status403Forbidden);
    }
}

/// <summary>
/// Sets the action argument "captchaValid": true when the captcha is disabled; the stand-in cannot check a
/// real captcha answer, so false otherwise
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public sealed class ValidateCaptchaAttribute : ActionFilterAttribute
{
    public ValidateCaptchaAttribute(string actionParameterName = "captchaValid")
    {
        ActionParameterName = actionParameterName;
    }

    public string ActionParameterName { get; }

    public override void OnActionExecuting(ActionExecutingContext context)
    {
        var captchaSettings = context.HttpContext.RequestServices.GetRequiredService<CaptchaSettings>();
        context.ActionArguments[ActionParameterName] = !captchaSettings.Enabled;
    }
}
