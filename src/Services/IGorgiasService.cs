/*
 * Defines the plugin's main service surface. It covers credential checks, connection setup,
 * testing and disconnecting, and license checking. It also covers order notes, customer sync runs
 * and the customer and order event handlers that feed them, and order statistics. Finally, it
 * covers order question tickets with internal notes and creating the integration and widget in
 * Gorgias. Several calls return an Error string next to their result in a tuple, and ticket
 * creation also reports whether it was throttled.
 */
using MelveVo.Plugin.Misc.Gorgias.Api;
using MelveVo.Plugin.Misc.Gorgias.Domain;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;

namespace MelveVo.Plugin.Misc.Gorgias.Services;

public interface IGorgiasService
{
    // Configuration
    bool HasApiCredentials(GorgiasSettings settings);

    GorgiasConnection CreateConnection(GorgiasSettings settings, int storeId);

    // Connection details
    Task<(GorgiasAccount Account, string Error)> TestConnectionAsync(int storeScope);

    Task<(bool Success, string Error)> DisconnectAsync(int storeScope);
    
    Task<string> CheckLicenseAsync();

    // Order notes
    Task<int> AddOrderNoteAsync(int orderId, string note, bool displayToCustomer = false);

    // Synchronization management
    Task<GorgiasRunResult> SyncCustomersAsync(int? storeId = null, bool waitForRun = false);

    Task<(GorgiasCustomerSync record, GorgiasSyncResult result)> SyncCustomerManuallyAsync(int customerId);

    /// <summary>
    /// Returns how many of the given record ids were queued and how many were skipped.
    /// </summary>
    Task<(int Queued, int Skipped)> QueueRecordsAsync(IList<int> recordIds);

    Task HandleCustomerEventAsync(Customer customer, GorgiasSyncSource source);

    Task HandleOrderEventAsync(Order order);

    /// <summary>
    /// Takes only the customer id and email rather than a Customer object, unlike
    /// HandleCustomerDeletedAsync.
    /// </summary>
    Task HandleCustomerPermanentlyDeletedAsync(int customerId, string email);

    Task HandleCustomerDeletedAsync(Customer customer);

    Task<GorgiasOrderStatistics> GetStatisticsAsync(IList<Order> orders);

    // Order question tickets
    Task<(long? TicketId, string Error, bool Throttled)> CreateOrderQuestionTicketAsync(
        Order order, Customer customer, string subject, string message, Store store);

    Task<string> CreateInternalNoteAsync(GorgiasSettings settings, int storeId, long ticketId, string text);

    Task<string> GetOrderQuestionSubjectAsync(
        GorgiasSettings settings, Order order, Customer customer, Store store);

    Task<(long IntegrationId, long WidgetId, string Error)> CreateInGorgiasAsync(int storeScope);

    /// <summary>
    /// Builds a URL for a path on the given store, and is synchronous, unlike most members here.
    /// </summary>
    string GetEndpointUrl(Store store, string path);
}
