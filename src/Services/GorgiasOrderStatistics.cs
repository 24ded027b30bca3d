/*
 * Reduces a shopper's orders to summary figures. Null and deleted orders are dropped first; that
 * list feeds the order count and the first and last orders, while only its paid or partly refunded
 * subset feeds the money totals.
 */
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;

namespace MelveVo.Plugin.Misc.Gorgias.Services;

/// <summary>
/// Represents aggregated order statistics for a customer.
/// Contains summary metrics such as order counts, total spent value, and average order value,
/// along with the first and last order details.
/// </summary>
public class GorgiasOrderStatistics
{
    public int OrdersCount { get; set; }
    
    public string TotalSpent { get; set; } = string.Empty;
    
    public string? CurrencyCode { get; set; } = string.Empty;
    
    public decimal TotalSpentValue { get; set; }
    
    public string AverageOrder { get; set; } = string.Empty;
    
    public decimal AverageOrderValue { get; set; }
    
    public Order? FirstOrder { get; set; }
    
    public Order? LastOrder { get; set; }

    /// <summary>
    /// Computes order statistics from the provided collection of orders.
    /// Only includes non-deleted orders with Paid or PartiallyRefunded payment status for value calculations.
    /// </summary>
    /// <param name="orders">Collection of customer orders to analyze.</param>
    /// <returns>GorgiasOrderStatistics instance with computed metrics.</returns>
    public static GorgiasOrderStatistics Compute(IEnumerable<Order> orders)
    {
        // A null sequence counts as empty, so every figure falls back to zero or null instead of
        // throwing.
        var orderList = (orders ?? Enumerable.Empty<Order>())
            .Where(order => order != null && !order.Deleted)
            .ToList();

        // Cancelled orders are not removed here, so a cancelled order still marked Paid adds to
        // the totals while OrdersCount leaves it out.
        var chargedOrders = orderList
            .Where(order => order.PaymentStatus == PaymentStatus.Paid || order.PaymentStatus == PaymentStatus.PartiallyRefunded)
            .ToList();

        // Each charged order adds its total net of refunds, e.g. 100.00 with 30.00 refunded adds
        // 70.00.
        var totalSpentValue = chargedOrders.Sum(order => order.OrderTotal - order.RefundedAmount);
        // Divides by charged orders, not OrdersCount; the Any check prevents division by zero.
        // E.g. 70.00 and 50.00 give 60.00.
        var averageOrderValue = chargedOrders.Any() ? decimal.Round(totalSpentValue / chargedOrders.Count, 2) : decimal.Zero;

        // Ties on CreatedOnUtc are broken by Id, so first and last are deterministic; both are
        // null when no order remains.
        return new GorgiasOrderStatistics
        {
            OrdersCount = orderList.Count(order => order.OrderStatus != OrderStatus.Cancelled),
            TotalSpentValue = totalSpentValue,
            AverageOrderValue = averageOrderValue,
            FirstOrder = orderList
                .OrderBy(order => order.CreatedOnUtc)
                .ThenBy(order => order.Id)
                .FirstOrDefault(),
            LastOrder = orderList
                .OrderByDescending(order => order.CreatedOnUtc)
                .ThenByDescending(order => order.Id)
                .FirstOrDefault()
        };
    }
}
