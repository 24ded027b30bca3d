/*
 * Builds the nested JSON widget layout for order data and the subject line for order-question
 * tickets. BuildWidgetTemplate creates three repeaters bottom-up, so that each can be placed into
 * the contents of the container above it. Placeholders of the form {{this.x}} read fields of the
 * current repeated item, and {{ent.0.context.data.x}} read fields of the first entity's data.
 * GetOrderQuestionSubjectAsync fills a text template from the settings with order, store and
 * customer values.
 */
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;

namespace MelveVo.Plugin.Misc.Gorgias.Services;

public partial class GorgiasService
{
    /// <summary>
    /// Returns a single "wrapper" root holding one "Order details" container. The only
    /// caller-supplied value is storeAdminUrl, used as that container's link; every other value is
    /// a fixed label or placeholder.
    /// </summary>
    protected static JObject BuildWidgetTemplate(string storeAdminUrl)
    {
        // Built first because it is nested inside each order item container below, so it repeats
        // once per order line rather than sitting at the top level.
        var customerOrders = new JObject
        {
            ["type"] = "repeater",
            ["dataPath"] = "customer_orders",
            ["values"] = new JObject
            {
                ["no_entity"] = string.Empty
            },
            ["contents"] = new JArray
            {
                new JObject
                {
                    // Each item is rendered as a container linked by its own order_url, with
                    // number, completion time and total shown as text.
                    ["type"] = "container",
                    ["title"] = "Customer orders",
                    ["values"] = new JObject
                    {
                        ["url"] = "{{this.order_url}}"
                    },
                    ["contents"] = new JArray
                    {
                        TextNode("Order number", "{{this.order_number}}"),
                        TextNode("Submitted at", "{{this.order_completed_at}}"),
                        TextNode("Total", "{{this.order_total}}")
                    }
                }
            }
        };

        // Repeats over the "order_lines" collection, one container per line, linked by that line's
        // url field.
        var orderLines = new JObject
        {
            ["type"] = "repeater",
            ["dataPath"] = "order_lines",
            ["values"] = new JObject
            {
                ["no_entity"] = string.Empty
            },
            ["contents"] = new JArray
            {
                new JObject
                {
                    ["type"] = "container",
                    ["title"] = "Order items",
                    ["values"] = new JObject
                    {
                        ["url"] = "{{this.url}}"
                    },
                    ["contents"] = new JArray
                    {
                        TextNode("Product", "{{this.product_title}}"),
                        TextNode("SKU", "{{this.product_sku}}"),
                        TextNode("Qty", "{{this.quantity}}"),
                        TextNode("Price", "{{this.price}}"),
                        TextNode("Subtotal", "{{this.subtotal}}"),
                        TextNode("Attributes", "{{this.attributes}}"),
                        TextNode("Discount", "{{this.discount}}"),
                        customerOrders
                    }
                }
            }
        };

        // Repeats over "shipments". Its "Total" row reads order_total from the first entity's data
        // rather than from the shipment item, so every shipment shows the same order-level total.
        var shipments = new JObject
        {
            ["type"] = "repeater",
            ["dataPath"] = "shipments",
            ["values"] = new JObject
            {
                ["no_entity"] = string.Empty
            },
            ["contents"] = new JArray
            {
                new JObject
                {
                    ["type"] = "container",
                    ["title"] = "Shipments",
                    ["values"] = new JObject
                    {
                        ["url"] = "{{this.url}}"
                    },
                    ["contents"] = new JArray
                    {
                        TextNode("Tracking number", "{{this.tracking_number}}"),
                        TextNode("Shipped", "{{this.shipped_at}}"),
                        TextNode("Total", "{{ent.0.context.data.order_total}}")
                    }
                }
            }
        };

        // The root container takes its order-level fields from the first entity's data path. It
        // then appends the order-lines and shipments repeaters after its text rows, so they render
        // below those rows.
        return new JObject
        {
            ["type"] = "wrapper",
            ["contents"] = new JArray
            {
                new JObject
                {
                    ["type"] = "container",
                    ["title"] = "Order details",
                    ["dataPath"] = string.Empty,
                    ["values"] = new JObject
                    {
                        ["new_tab"] = true,
                        ["url"] = storeAdminUrl
                    },
                    ["contents"] = new JArray
                    {
                        TextNode("Total", "{{ent.0.context.data.order_total}}"),
                        TextNode("Order", "{{ent.0.context.data.order_number}}"),
                        TextNode("Submitted", "{{ent.0.context.data.order_completed_at}}"),
                        TextNode("Payment status", "{{ent.0.context.data.payment_status}}"),
                        TextNode("Order status", "{{ent.0.context.data.order_status}}"),
                        TextNode("Shipping method", "{{ent.0.context.data.shipping_method}}"),
                        TextNode("Shipping phone number", "{{ent.0.context.data.shipping_phone_number}}"),
                        TextNode("Shipping address 1", "{{ent.0.context.data.shipping_address_1}}"),
                        TextNode("Shipping address 2", "{{ent.0.context.data.shipping_address_2}}"),
                        orderLines,
                        shipments
                    }
                }
            }
        };
    }

    /// <summary>
    /// The order, customer and store may each be null and then contribute empty text. The settings
    /// must not be null, since they are read without a check.
    /// </summary>
    public virtual async Task<string> GetOrderQuestionSubjectAsync(GorgiasSettings settings,
        Order order, Customer customer, Store store)
    {
        // A null, empty or whitespace-only template falls back to the default template.
        var template = string.IsNullOrWhiteSpace(settings.OrderQuestionSubjectTemplate)
            ? GorgiasDefaults.DefaultOrderQuestionSubjectTemplate
            : settings.OrderQuestionSubjectTemplate;

        // The customer service is not called when there is no customer.
        var fullCustomerName = customer is not null ? await _customerService.GetCustomerFullNameAsync(customer) : string.Empty;

        // Replacements run in order, each case-insensitive. A store name containing the
        // customer-name token would therefore be replaced again in the later step. After trimming,
        // text such as "  Order 17  " becomes "Order 17" before being cut to at most
        // MaxSubjectLength characters.
        return CommonHelper.EnsureMaximumLength(
            template
                .Replace(GorgiasDefaults.OrderQuestionSubjectVariableOrderNumber, order?.CustomOrderNumber ?? string.Empty, StringComparison.InvariantCultureIgnoreCase)
                .Replace(GorgiasDefaults.OrderQuestionSubjectVariableStoreName, store?.Name ?? string.Empty, StringComparison.InvariantCultureIgnoreCase)
                .Replace(GorgiasDefaults.OrderQuestionSubjectVariableCustomerName, fullCustomerName ?? string.Empty, StringComparison.InvariantCultureIgnoreCase)
                .Trim(),
            GorgiasDefaults.MaxSubjectLength);
    }
}
