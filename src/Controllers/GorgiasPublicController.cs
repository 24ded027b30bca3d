/*
 * Lets the current customer ask a question about one of their own orders and turns it into a
 * ticket through IGorgiasService. The GET and POST actions both start with the same access check.
 * That check loads the order, matches it to the current customer and reads the settings of the
 * order's store. A failed ownership check ends in a challenge, while a disabled feature, missing
 * API credentials or a license message redirect to the order details page. The POST action then
 * checks the captcha and the message, builds a subject, creates the ticket and shows the same view
 * with either errors or a success text.
 */
using MelveVo.Plugin.Misc.Gorgias.Models;
using MelveVo.Plugin.Misc.Gorgias.Services;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Security;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Web.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Misc.Gorgias.Controllers;

/// <summary>
/// Antiforgery validation applies only to unsafe HTTP methods, so the POST action needs a token and
/// the GET action does not.
/// </summary>
[AutoValidateAntiforgeryToken]
public class GorgiasPublicController : BasePublicController
{
    #region Fields

    private readonly CaptchaSettings _captchaSettings;
    private readonly IGorgiasService _gorgiasService;
    private readonly ILocalizationService _localizationService;
    private readonly IOrderService _orderService;
    private readonly ISettingService _settingService;
    private readonly IStoreContext _storeContext;
    private readonly IWorkContext _workContext;

    #endregion

    #region Ctor

    public GorgiasPublicController(CaptchaSettings captchaSettings,
        IGorgiasService gorgiasService,
        ILocalizationService localizationService,
        IOrderService orderService,
        ISettingService settingService,
        IStoreContext storeContext,
        IWorkContext workContext)
    {
        _captchaSettings = captchaSettings;
        _gorgiasService = gorgiasService;
        _localizationService = localizationService;
        _orderService = orderService;
        _settingService = settingService;
        _storeContext = storeContext;
        _workContext = workContext;
    }

    #endregion

    #region Methods

    /// <summary>
    /// hasAccess is false only when the order is missing, deleted or owned by another customer. A
    /// null order with hasAccess true means the feature is unavailable for that order's store, and
    /// callers redirect instead of challenging.
    /// </summary>
    private async Task<(Order order, GorgiasSettings settings, bool hasAccess)> CanShowAskAboutOrderAsync(int orderId)
    {
        var order = await _orderService.GetOrderByIdAsync(orderId);
        var customer = await _workContext.GetCurrentCustomerAsync();
        // Deleted and foreign orders get the same result as missing ones, so a customer cannot
        // tell them apart.
        if (order is null || order.Deleted || customer.Id != order.CustomerId)
            return (null, null, false);

        // Settings come from the order's store, not the current store, so an order placed in
        // another store follows that store's switches.
        var settings = await _settingService.LoadSettingAsync<GorgiasSettings>(order.StoreId);
        if (!settings.Enabled || !settings.OrderQuestionEnabled || !_gorgiasService.HasApiCredentials(settings))
            return (null, settings, true);

        // Any non-empty string from the license check counts as a failure, whatever it says.
        if (!string.IsNullOrEmpty(await _gorgiasService.CheckLicenseAsync()))
            return (null, settings, true);

        return (order, settings, true);
    }

    public async Task<IActionResult> AskAboutOrder(int orderId)
    {
        var (order, settings, hasAccess) = await CanShowAskAboutOrderAsync(orderId);
        if (!hasAccess)
            return Challenge();

        if (order is null)
        {
            return RedirectToRoute("OrderDetails", new { orderId = orderId });
        }

        var customer = await _workContext.GetCurrentCustomerAsync();
        // The subject is pre-filled with the generated default. The captcha flag reuses the
        // contact-us captcha setting.
        var model = new AskAboutOrderModel
        {
            OrderId = order.Id,
            CustomOrderNumber = order.CustomOrderNumber,
            Subject = await _gorgiasService.GetOrderQuestionSubjectAsync(settings, order, customer, await _storeContext.GetCurrentStoreAsync()),
            DisplayCaptcha = _captchaSettings.Enabled && _captchaSettings.ShowOnContactUsPage
        };

        return View(GorgiasDefaults.GetViewPath("MelveVo.Gorgias/Public/AskAboutOrder"), model);
    }

    [HttpPost]
    [ActionName("AskAboutOrder")]
    [ValidateCaptcha]
    public async Task<IActionResult> AskAboutOrderSend(int orderId, AskAboutOrderModel model, bool captchaValid)
    {
        var (order, settings, hasAccess) = await CanShowAskAboutOrderAsync(orderId);
        if (!hasAccess)
            return Challenge();

        if (order is null)
        {
            return RedirectToRoute("OrderDetails", new { orderId = orderId });
        }

        var customer = await _workContext.GetCurrentCustomerAsync();
        var store = await _storeContext.GetCurrentStoreAsync();

        // These values are reset from the loaded order, so posted values for them are ignored when
        // the view is redisplayed.
        model.OrderId = order.Id;
        model.CustomOrderNumber = order.CustomOrderNumber;
        model.DisplayCaptcha = _captchaSettings.Enabled && _captchaSettings.ShowOnContactUsPage;

        // A failed captcha is reported only when the captcha was shown at all.
        if (model.DisplayCaptcha && !captchaValid)
        {
            ModelState.AddModelError(string.Empty, await _localizationService.GetResourceAsync("DirectMessage.AskQuestionOnOrder.CaptchaErrorMessage"));
        }

        // The text is trimmed before the checks, so a message of only spaces counts as empty. For
        // example, "  hi  " is measured as 2 characters.
        var message = model.Message?.Trim() ?? string.Empty;
        if (string.IsNullOrEmpty(message))
        {
            ModelState.AddModelError("Message", await _localizationService.GetResourceAsync("DirectMessage.AskQuestionOnOrder.EmptyErrorMessage"));
        }
        else if (message.Length < GorgiasDefaults.MinQuestionLength || message.Length > GorgiasDefaults.MaxQuestionLength)
        {
            ModelState.AddModelError("Message", await _localizationService.GetResourceAsync("DirectMessage.AskQuestionOnOrder.MessageLengthErrorMessage"));
        }

        // All validation errors are added first, so one redisplay shows the captcha and message
        // errors together.
        if (!ModelState.IsValid)
        {
            return View(GorgiasDefaults.GetViewPath("MelveVo.Gorgias/Public/AskAboutOrder"), model);
        }

        // A blank subject falls back to the generated default. Otherwise the posted subject is
        // trimmed and cut to MaxSubjectLength.
        var subject = string.IsNullOrWhiteSpace(model.Subject)
            ? await _gorgiasService.GetOrderQuestionSubjectAsync(settings, order, customer, store)
            : CommonHelper.EnsureMaximumLength(model.Subject.Trim(), GorgiasDefaults.MaxSubjectLength);
        var (ticketId, error, _) = await _gorgiasService.CreateOrderQuestionTicketAsync(order, customer, subject, message, store);
        // An error from the service takes precedence even if a ticket id was also returned.
        if (!string.IsNullOrEmpty(error))
        {
            ModelState.AddModelError(string.Empty, await _localizationService.GetResourceAsync("DirectMessage.AskQuestionOnOrder.CreateTicketErrorMessage"));
            return View(GorgiasDefaults.GetViewPath("MelveVo.Gorgias/Public/AskAboutOrder"), model);
        }

        if (!ticketId.HasValue)
        {
            ModelState.AddModelError(string.Empty, await _localizationService.GetResourceAsync("DirectMessage.AskQuestionOnOrder.EmptyResponseErrorMessage"));
            return View(GorgiasDefaults.GetViewPath("MelveVo.Gorgias/Public/AskAboutOrder"), model);
        }

        model.SuccessfullySent = true;
        // The ticket id goes in as the first format argument and the customer's email as the
        // second.
        model.Result = string.Format(
            await _localizationService.GetResourceAsync("DirectMessage.AskQuestionOnOrder.SuccessfullySentWithELink"),
            ticketId.Value, customer.Email);

        return View(GorgiasDefaults.GetViewPath("MelveVo.Gorgias/Public/AskAboutOrder"), model);
    }

    #endregion
}
