/*
 * Runs one order action that a Gorgias sidebar request asks for on behalf of a customer email and
 * a named agent, and reports the outcome. ExecuteAsync checks the request in a fixed order: the
 * store-owner toggle for the action, then the email and agent, then the order lookup and store
 * scope, then whether the order belongs to that email. Every refusal is logged as a warning
 * through a shared local helper. Once the checks pass, ExecuteOnOrderAsync performs the action.
 * Afterwards the order is reloaded, an audit order note and a plugin log entry are written,
 * sidebar caches are invalidated and an internal ticket note may be posted. The response carries a
 * fresh summary of the order.
 */
using MelveVo.Plugin.Misc.Gorgias.Api;
using MelveVo.Plugin.Misc.Gorgias.Domain;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Misc.Gorgias.Services;

/// <summary>
/// Executes order actions requested by the Gorgias sidebar with full permission checks, validation,
/// order notes and plugin-log audit.
/// </summary>
public class GorgiasOrderActionService : IGorgiasOrderActionService
{
    #region Fields

    private readonly ICurrencyService _currencyService;
    /// <summary>
    /// Supplies the primary store currency id, which is used to round partial refund amounts after
    /// they are converted from the customer's currency.
    /// </summary>
    private readonly CurrencySettings _currencySettings;
    private readonly ICustomerService _customerService;
    private readonly IGorgiasLogService _gorgiasLogService;
    /// <summary>
    /// Used for the audit order note, the API-credential check and the internal note posted to a
    /// ticket.
    /// </summary>
    private readonly IGorgiasService _gorgiasService;
    /// <summary>
    /// Used only after an action, to invalidate cached sidebar data for the order and for the
    /// customer email.
    /// </summary>
    private readonly IGorgiasSidebarService _gorgiasSidebarService;
    private readonly IAddressService _addressService;
    private readonly ILocalizationService _localizationService;
    private readonly IOrderProcessingService _orderProcessingService;
    private readonly IOrderService _orderService;
    private readonly IPriceCalculationService _priceCalculationService;
    private readonly IPriceFormatter _priceFormatter;
    private readonly IWorkflowMessageService _workflowMessageService;

    #endregion

    #region Ctor

    public GorgiasOrderActionService(
        CurrencySettings currencySettings,
        IAddressService addressService,
        ICurrencyService currencyService,
        ICustomerService customerService,
        IGorgiasLogService logService,
        IGorgiasService gorgiasService,
        IGorgiasSidebarService sidebarService,
        ILocalizationService localizationService,
        IOrderProcessingService orderProcessingService,
        IOrderService orderService,
        IPriceCalculationService priceCalculationService,
        IPriceFormatter priceFormatter,
        IWorkflowMessageService workflowMessageService)
    {
        _currencySettings = currencySettings;
        _addressService = addressService;
        _currencyService = currencyService;
        _customerService = customerService;
        _gorgiasLogService = logService;
        _gorgiasService = gorgiasService;
        _gorgiasSidebarService = sidebarService;
        _localizationService = localizationService;
        _orderProcessingService = orderProcessingService;
        _orderService = orderService;
        _priceCalculationService = priceCalculationService;
        _priceFormatter = priceFormatter;
        _workflowMessageService = workflowMessageService;
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Maps each action to its own store-owner toggle. Any enum value not listed here falls to
    /// false, so it is refused before any order lookup.
    /// </summary>
    protected static bool IsAllowed(GorgiasOrderAction action, GorgiasSettings settings) =>
        action switch
        {
            GorgiasOrderAction.CancelOrder => settings.AllowCancelOrder,
            GorgiasOrderAction.Refund => settings.AllowRefund,
            GorgiasOrderAction.PartialRefund => settings.AllowPartialRefund,
            GorgiasOrderAction.ResendOrderConfirmation => settings.AllowResendOrderConfirmation,
            GorgiasOrderAction.AddOrderNote => settings.AllowAddOrderNote,
            _ => false
        };

    /// <summary>
    /// Formats a primary store currency amount in the order's customer currency, using the order's
    /// currency rate, rendered for the customer's language.
    /// </summary>
    protected virtual async Task<string> FormatAsync(Order order, decimal primaryAmount)
    {
        // Converts the stored primary-currency amount with the rate captured on the order. For
        // example, 10.00 at rate 1.2 becomes 12.00 in the customer's currency, so amounts match
        // what the customer was charged.
        var amount = _currencyService.ConvertCurrency(primaryAmount, order.CurrencyRate);

        return await _priceFormatter.FormatPriceAsync(
            amount,
            true,
            order.CustomerCurrencyCode,
            false,
            order.CustomerLanguageId);
    }

    /// <summary>
    /// Builds the order snapshot returned to the sidebar. Number falls back to the numeric id when
    /// there is no custom number, statuses are localized, and the refunded amount is shown in the
    /// customer's currency.
    /// </summary>
    protected virtual async Task<GorgiasActionOrder> PrepareOrderAsync(Order order) =>
        new()
        {
            Id = order.Id,
            Number = order.CustomOrderNumber ?? order.Id.ToString(),
            Status = await _localizationService.GetLocalizedEnumAsync(order.OrderStatus),
            PaymentStatus = await _localizationService.GetLocalizedEnumAsync(order.PaymentStatus),
            ShippingStatus = await _localizationService.GetLocalizedEnumAsync(order.ShippingStatus),
            Refunded = await FormatAsync(order, order.RefundedAmount)
        };

    /// <summary>
    /// Treats the order as the customer's when either the billing address email or the account
    /// email matches. Stored emails are trimmed and compared without regard to case, and the
    /// billing address is checked first. A missing address or customer compares as null, which
    /// never matches because the caller rejects empty emails.
    /// </summary>
    protected virtual async Task<bool> BelongsToAsync(Order order, string email)
    {
        var address = await _addressService.GetAddressByIdAsync(order.BillingAddressId);

        if (string.Equals(address?.Email?.Trim(), email, StringComparison.InvariantCultureIgnoreCase))
            return true;

        var customer = await _customerService.GetCustomerByIdAsync(order.CustomerId);

        return string.Equals(customer?.Email?.Trim(), email, StringComparison.InvariantCultureIgnoreCase);
    }

    /// <summary>
    /// Executes the requested action and returns whether it succeeded together with a merchant-readable
    /// message; every rejected transition is reported instead of silently ignored.
    /// </summary>
    protected virtual async Task<(bool Success, string Message)> ExecuteOnOrderAsync(
        GorgiasOrderAction action,
        Order order,
        GorgiasSettings settings,
        GorgiasActionRequest request)
    {
        var number = order.CustomOrderNumber;

        switch (action)
        {
            case GorgiasOrderAction.CancelOrder:
                // The state check happens first, so a rejected cancel reports the order's current
                // localized status instead of throwing.
                if (!_orderProcessingService.CanCancelOrder(order))
                    return (false, $"Order #{number} cannot be cancelled in its current state ({await _localizationService.GetLocalizedEnumAsync(order.OrderStatus)}).");

                // An explicit NotifyCustomer value in the request overrides the store's default
                // for cancellations.
                await _orderProcessingService.CancelOrderAsync(order, request.NotifyCustomer ?? settings.ActionsNotifyCustomerOnCancel);

                return (true, $"Order #{number} was cancelled.");

            case GorgiasOrderAction.Refund:
                // An online refund through the payment method is tried first. A null or empty
                // error list counts as success, and any errors are joined into the failure
                // message.
                if (await _orderProcessingService.CanRefundAsync(order))
                {
                    var errors = await _orderProcessingService.RefundAsync(order);

                    return errors?.Any() == true
                        ? (false, $"Refund of order #{number} failed: {string.Join("; ", errors)}")
                        : (true, $"Order #{number} was fully refunded ({await FormatAsync(order, order.OrderTotal)}).");
                }

                // Falls back to recording the refund offline, without the payment method, but only
                // when the store allows offline refunds and the order qualifies for them.
                if (settings.AllowOfflineRefund && _orderProcessingService.CanRefundOffline(order))
                {
                    await _orderProcessingService.RefundOfflineAsync(order);

                    return (true, $"Order #{number} was marked as refunded (offline).");
                }

                return (false, $"Order #{number} cannot be refunded in its current state ({await _localizationService.GetLocalizedEnumAsync(order.PaymentStatus)}).");

            case GorgiasOrderAction.PartialRefund:
                // Missing, zero or negative amounts are rejected before any conversion or refund
                // check.
                if (!request.Amount.HasValue || request.Amount.Value <= 0)
                    return (false, "A positive refund amount is required.");

                // The agent enters the amount in the customer's currency, so it is divided by the
                // order rate to get a primary-currency amount. A rate of zero or less is treated
                // as 1 to avoid dividing by zero. For example, 12.00 at rate 1.2 gives 10.00,
                // which is then rounded by the primary currency's rules.
                var rate = order.CurrencyRate > 0 ? order.CurrencyRate : 1m;
                var currency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
                var amount = await _priceCalculationService.RoundPriceAsync(request.Amount.Value / rate, currency);
                // Used only in the refusal message, where it is clamped at zero so an
                // over-refunded order never shows a negative amount.
                var remaining = order.OrderTotal - order.RefundedAmount;

                // Limits on the amount are left to the order processing checks. Online refund is
                // tried first, then offline refund under the same setting as a full refund.
                if (await _orderProcessingService.CanPartiallyRefundAsync(order, amount))
                {
                    var errors = await _orderProcessingService.PartiallyRefundAsync(order, amount);

                    return errors?.Any() == true
                        ? (false, $"Partial refund of order #{number} failed: {string.Join("; ", errors)}")
                        : (true, $"{await FormatAsync(order, amount)} on order #{number} was refunded.");
                }

                if (settings.AllowOfflineRefund && _orderProcessingService.CanPartiallyRefundOffline(order, amount))
                {
                    await _orderProcessingService.PartiallyRefundOfflineAsync(order, amount);

                    return (true, $"{await FormatAsync(order, amount)} on order #{number} was marked as refunded (offline).");
                }

                return (false, $"{await FormatAsync(order, amount)} on order #{number} cannot be refunded: only {await FormatAsync(order, Math.Max(0m, remaining))} is refundable.");

            case GorgiasOrderAction.ResendOrderConfirmation:
                // The returned ids stand for queued messages. An empty or null result is reported
                // as no active template, and otherwise the count is shown to the agent.
                var queued = await _workflowMessageService.SendOrderPlacedCustomerNotificationAsync(order, order.CustomerLanguageId);

                return queued?.Any() == true
                    ? (true, $"Order confirmation for order #{number} was queued ({queued.Count} message(s)).")
                    : (false, $"Order confirmation for order #{number} could not be queued: no message template is active.");

            case GorgiasOrderAction.AddOrderNote:
                // Trimming makes a whitespace-only note empty, so it is rejected like a missing
                // one.
                var note = request.Note?.Trim();

                if (string.IsNullOrEmpty(note))
                    return (false, "A note body is required.");

                // The note body is capped at 4000 characters, and the request decides whether the
                // customer can see it.
                await _orderService.InsertOrderNoteAsync(new OrderNote
                {
                    OrderId = order.Id,
                    Note = CommonHelper.EnsureMaximumLength(note, 4000),
                    DisplayToCustomer = request.DisplayToCustomer,
                    CreatedOnUtc = DateTime.UtcNow
                });

                return (true, $"Note added to order #{number}{(request.DisplayToCustomer ? " (visible to the customer)." : ".")}");

            // Actions that pass IsAllowed all have a case above, so this branch answers only enum
            // values with no case here.
            default:
                return (false, "Unsupported action.");
        }
    }

    #endregion

    #region Methods

    /// <summary>
    /// Executes an order action.
    /// </summary>
    /// <param name="action">The action to execute.</param>
    /// <param name="store">The current store.</param>
    /// <param name="settings">The current settings.</param>
    /// <param name="request">The request details.</param>
    /// <returns>A task holding the response details.</returns>
    public virtual async Task<GorgiasActionResponse> ExecuteAsync(GorgiasOrderAction action, Store store, GorgiasSettings settings, GorgiasActionRequest request)
    {
        // The localized action name prefixes every refusal, log entry and audit note.
        var actionName = await _localizationService.GetLocalizedEnumAsync(action);
        var agent = request?.Agent?.Trim() ?? string.Empty;
        var email = GorgiasSidebarService.NormalizeEmail(request?.Email);
        // Request details are serialized once and attached to every log entry. Only the length of
        // the note is recorded, not its text.
        var requestDetails = JsonConvert.SerializeObject(new
        {
            request?.OrderId,
            request?.OrderNumber,
            Email = email,
            Agent = agent,
            request?.TicketId,
            request?.Amount,
            NoteLength = request?.Note?.Length ?? 0,
            request?.DisplayToCustomer,
            request?.NotifyCustomer
        }, Formatting.Indented);

        // Logs a warning with the order's customer and id when an order is known, and zeros
        // otherwise, then returns a failed response. Permission and ownership failures use 403,
        // while input and lookup failures use 200 with Success false.
        async Task<GorgiasActionResponse> Refuse(string message, int statusCode, Order order = null)
        {
            await _gorgiasLogService.LogAsync(settings, store.Id, GorgiasLogType.OrderAction, GorgiasLogLevel.Warning,
                $"{actionName} refused: {message}", requestDetails, order?.CustomerId ?? 0, order?.Id ?? 0, agent);

            return new GorgiasActionResponse { Success = false, Message = message, StatusCode = statusCode };
        }

        // The toggle is checked before anything else, so a disabled action never touches order
        // data.
        if (!IsAllowed(action, settings))
            return await Refuse($"Action {actionName} is disabled by the store owner.", StatusCodes.Status403Forbidden);

        if (request == null || string.IsNullOrEmpty(email))
            return await Refuse("A valid email address is required.", StatusCodes.Status200OK);

        if (string.IsNullOrEmpty(agent))
            return await Refuse("The calling agent could not be identified.", StatusCodes.Status200OK);

        Order order = null;

        // A positive OrderId takes priority over OrderNumber. With neither present the order stays
        // null and is refused as not found.
        if (request.OrderId > 0)
            order = await _orderService.GetOrderByIdAsync(request.OrderId);
        else if (!string.IsNullOrWhiteSpace(request.OrderNumber))
            order = await _orderService.GetOrderByCustomOrderNumberAsync(request.OrderNumber.Trim());

        // Deleted orders and orders from other stores are reported as not found, unless searching
        // across all stores is enabled.
        if (order == null || order.Deleted || (!settings.SidebarSearchAllStores && order.StoreId != store.Id))
            return await Refuse($"Order {(request.OrderId > 0 ? $"#{request.OrderId}" : request.OrderNumber)} was not found.", StatusCodes.Status200OK);

        // The order is passed along here so the refusal log entry is tied to the order and its
        // customer.
        if (!await BelongsToAsync(order, email))
            return await Refuse($"Order #{order.CustomOrderNumber} does not belong to this customer.", StatusCodes.Status403Forbidden, order);

        string error = null;
        bool success;
        string message;

        // Exceptions become a failed result, so the audit note, log entry and cache invalidation
        // still run. The full exception text goes only into the log details.
        try
        {
            (success, message) = await ExecuteOnOrderAsync(action, order, settings, request);
        }
        catch (Exception exception)
        {
            success = false;
            message = $"{actionName} failed: {exception.Message}";
            error = exception.ToString();
        }

        // Reloads the order so the note, log and response reflect status changes made by the
        // action. The in-memory order is kept if the reload returns null.
        order = await _orderService.GetOrderByIdAsync(order.Id) ?? order;

        var ticketText = request.TicketId > 0 ? $" (ticket #{request.TicketId})" : string.Empty;

        // The audit note is written for both successful and failed actions and names the agent and
        // any ticket.
        await _gorgiasService.AddOrderNoteAsync(order.Id, $"{actionName} by {agent}{ticketText}: {message}", false);

        // Success is logged at Success level and failure at Warning level. The exception text is
        // appended to the details only when one was caught.
        await _gorgiasLogService.LogAsync(settings, store.Id,
            GorgiasLogType.OrderAction, success ? GorgiasLogLevel.Success : GorgiasLogLevel.Warning,
            $"{actionName} by {agent}{ticketText}: {message}",
            requestDetails + (string.IsNullOrEmpty(error) ? string.Empty : Environment.NewLine + error),
            order.CustomerId, order.Id, agent);

        // Cache invalidation failures are swallowed so they cannot change a result that has
        // already been recorded.
        try
        {
            await _gorgiasSidebarService.InvalidateOrderAsync(order);
            await _gorgiasSidebarService.InvalidateAsync(email);
        }
        catch
        {
        }

        // Posting to the ticket needs the setting enabled, a positive ticket id and stored API
        // credentials. Any failure is ignored, as with cache invalidation.
        if (settings.ActionsPostInternalNote && request.TicketId > 0 && _gorgiasService.HasApiCredentials(settings))
        {
            try
            {
                await _gorgiasService.CreateInternalNoteAsync(settings, store.Id, request.TicketId.Value,
                    $"Nop-Station order action: {message} (order #{order.CustomOrderNumber}, agent: {agent}).");
            }
            catch
            {
            }
        }

        // StatusCode is not set here, so the caller sees its default for every request that passed
        // validation, whether the action succeeded or not.
        return new GorgiasActionResponse
        {
            Success = success,
            Message = message,
            Order = await PrepareOrderAsync(order)
        };
    }

    #endregion
}
