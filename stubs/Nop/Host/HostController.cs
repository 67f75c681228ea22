// Stand-in for the nopCommerce pages that call the plugin: a product's tax rate, a cart's tax
// total, placing an order and the order events, the system warnings, the admin menu, and
// installing, uninstalling and marking a tax provider primary.
using System.Net;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Core.Events;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Events;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Tax;
using Nop.Web.Areas.Admin.Models.Common;
using Nop.Web.Framework.Menu;

namespace Nop.Web.Host;

public class HostController(ICustomerService customerService, IEventPublisher eventPublisher, IGenericAttributeService genericAttributeService,
    IOrderService orderService, IOrderTotalCalculationService orderTotalCalculationService, IPaymentService paymentService,
    IPluginService pluginService, ISettingService settingService, IShoppingCartService shoppingCartService, ITaxPluginManager taxPluginManager,
    IRepository<Nop.Core.Domain.Catalog.Product> productRepository, TaxSettings taxSettings) : Controller
{
    protected const int StoreId = 1;

    protected static string Encode(string text) => WebUtility.HtmlEncode(text);

    [HttpGet("/")]
    public IActionResult Index() => Content("<h1>Stand-in nopCommerce host</h1><ul>" +
        "<li><a href=\"/Admin/Menu\">Admin menu</a></li><li><a href=\"/Admin/StripeTax/Configure\">Stripe tax configuration</a></li>" +
        "<li><a href=\"/Admin/Tax/Categories\">Tax categories</a></li><li><a href=\"/Admin/SystemWarnings\">System warnings</a></li>" +
        "<li><a href=\"/Admin/Plugins\">Plugins</a></li><li>/Host/TaxRate?productId=&amp;customerId=, /Host/TaxTotal?customerId=, " +
        "POST /Host/PlaceOrder?customerId=, /Host/Order?orderId=, POST /Host/Refund?orderId=&amp;amount=, /Host/Void, /Host/Cancel, /Host/Delete?orderId=</li></ul>", "text/html");

    [HttpGet("/Host/TaxRate")]
    public async Task<IActionResult> TaxRate(int productId, int customerId)
    {
        var product = await productRepository.GetByIdAsync(productId);
        var provider = await taxPluginManager.LoadPrimaryPluginAsync();
        var result = await provider.GetTaxRateAsync(new TaxRateRequest
        {
            Customer = await customerService.GetCustomerByIdAsync(customerId),
            Product = product,
            TaxCategoryId = product?.TaxCategoryId ?? 0,
            Price = product?.Price ?? 0,
            CurrentStoreId = StoreId
        });
        return Json(new { provider = provider.PluginDescriptor.SystemName, result.TaxRate, result.Errors });
    }

    [HttpGet("/Host/TaxTotal")]
    public async Task<IActionResult> TaxTotal(int customerId)
    {
        var customer = await customerService.GetCustomerByIdAsync(customerId);
        var provider = await taxPluginManager.LoadPrimaryPluginAsync();
        var result = await provider.GetTaxTotalAsync(new TaxTotalRequest
        {
            Customer = customer,
            ShoppingCart = customer == null ? [] : await shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, StoreId),
            StoreId = StoreId,
            UsePaymentMethodAdditionalFee = true
        });
        return Json(new { provider = provider.PluginDescriptor.SystemName, result.TaxTotal, result.TaxRates, result.Errors });
    }

    [HttpPost("/Host/PlaceOrder")]
    public async Task<IActionResult> PlaceOrder(int customerId)
    {
        var customer = await customerService.GetCustomerByIdAsync(customerId);
        var cart = await shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, StoreId);
        if (!cart.Any())
            return BadRequest("The cart is empty");

        var shippingOption = await genericAttributeService.GetAttributeAsync<ShippingOption>(customer, NopCustomerDefaults.SelectedShippingOptionAttribute, StoreId);
        var paymentMethod = await genericAttributeService.GetAttributeAsync<string>(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, StoreId);
        var shipping = (await orderTotalCalculationService.GetShoppingCartShippingTotalAsync(cart, false)).shippingTotal ?? 0;
        var (discount, subTotal, _) = await orderTotalCalculationService.GetShoppingCartSubTotalAsync(cart, false);
        var fee = string.IsNullOrEmpty(paymentMethod) ? 0 : await paymentService.GetAdditionalHandlingFeeAsync(cart, paymentMethod);
        // The incl-tax and excl-tax amounts are set equal and no order tax is set. nopCommerce's
        // order placement gets tax from the tax provider for the subtotal, shipping and fee.
        var order = new Order
        {
            OrderGuid = Guid.NewGuid(),
            StoreId = StoreId,
            CustomerId = customer.Id,
            BillingAddressId = customer.BillingAddressId ?? 0,
            ShippingAddressId = await shoppingCartService.ShoppingCartRequiresShippingAsync(cart) ? customer.ShippingAddressId : null,
            OrderStatus = OrderStatus.Pending,
            ShippingMethod = shippingOption?.Name,
            PaymentMethodSystemName = paymentMethod,
            CheckoutAttributesXml = await genericAttributeService.GetAttributeAsync<string>(customer, NopCustomerDefaults.CheckoutAttributes, StoreId),
            OrderSubTotalDiscountExclTax = discount,
            OrderSubTotalDiscountInclTax = discount,
            OrderShippingExclTax = shipping,
            OrderShippingInclTax = shipping,
            PaymentMethodAdditionalFeeExclTax = fee,
            PaymentMethodAdditionalFeeInclTax = fee,
            OrderTotal = subTotal - discount + shipping + fee,
            CreatedOnUtc = DateTime.UtcNow
        };
        await orderService.InsertOrderAsync(order);
        order.CustomOrderNumber = order.Id.ToString();
        await orderService.UpdateOrderAsync(order);
        foreach (var item in cart)
        {
            // The item's subtotal is used as both prices, without tax.
            var price = (await shoppingCartService.GetSubTotalAsync(item, true)).subTotal;
            await orderService.InsertOrderItemAsync(new OrderItem { OrderId = order.Id, ProductId = item.ProductId, Quantity = item.Quantity, PriceExclTax = price, PriceInclTax = price, AttributesXml = item.AttributesXml });
        }

        await eventPublisher.PublishAsync(new OrderPlacedEvent(order));
        return await OrderResultAsync(order);
    }

    [HttpGet("/Host/Order")]
    public async Task<IActionResult> Order(int orderId) =>
        await orderService.GetOrderByIdAsync(orderId) is { } order ? await OrderResultAsync(order) : NotFound();

    [HttpPost("/Host/Refund")]
    public Task<IActionResult> Refund(int orderId, decimal amount) => OrderEventAsync(orderId, order =>
    {
        // Only the amount and the event are recorded. No payment method is asked to refund, and no
        // payment status or order note is changed, as nopCommerce's refund would do.
        order.RefundedAmount += amount;
        return new OrderRefundedEvent(order, amount);
    });

    [HttpPost("/Host/Void")]
    public Task<IActionResult> Void(int orderId) => OrderEventAsync(orderId, order => new OrderVoidedEvent(order));

    [HttpPost("/Host/Cancel")]
    public Task<IActionResult> Cancel(int orderId) => OrderEventAsync(orderId, order =>
    {
        var previous = order.OrderStatus;
        // Only the status changes. nopCommerce's cancel also returns stock and adds an order note.
        order.OrderStatus = OrderStatus.Cancelled;
        return new OrderStatusChangedEvent(order, previous);
    });

    [HttpPost("/Host/Delete")]
    public async Task<IActionResult> Delete(int orderId)
    {
        var order = await orderService.GetOrderByIdAsync(orderId);
        if (order == null)
            return NotFound();
        await orderService.DeleteOrderAsync(order);
        await eventPublisher.PublishAsync(new EntityDeletedEvent<Order>(order));
        return await OrderResultAsync(order);
    }

    protected async Task<IActionResult> OrderEventAsync<TEvent>(int orderId, Func<Order, TEvent> change)
    {
        var order = await orderService.GetOrderByIdAsync(orderId);
        if (order == null)
            return NotFound();
        var @event = change(order);
        await orderService.UpdateOrderAsync(order);
        await eventPublisher.PublishAsync(@event);
        return await OrderResultAsync(order);
    }

    /// <summary>
    /// The order with the notes and attributes the plugin left on it
    /// </summary>
    protected async Task<IActionResult> OrderResultAsync(Order order) => Json(new
    {
        orderId = order.Id,
        status = order.OrderStatus.ToString(),
        order.OrderTotal,
        notes = (await orderService.GetOrderNotesByOrderIdAsync(order.Id)).Select(note => note.Note),
        transactionId = await genericAttributeService.GetAttributeAsync<string>(order, "MelveVo.StripeTaxPro.TransactionId"),
        calculationId = await genericAttributeService.GetAttributeAsync<string>(order, "MelveVo.StripeTaxPro.CalculationId")
    });

    [HttpGet("/Admin/SystemWarnings")]
    public async Task<IActionResult> SystemWarnings()
    {
        var warnings = new List<SystemWarningModel>();
        await eventPublisher.PublishAsync(new SystemWarningCreatedEvent(warnings));
        return Content("<h1>System warnings</h1><ul>" + string.Concat(warnings.Select(w => $"<li class=\"{w.Level}\">{(w.DontEncode ? w.Text : Encode(w.Text))}</li>")) + "</ul>", "text/html");
    }

    [HttpGet("/Admin/Menu")]
    public async Task<IActionResult> Menu()
    {
        var root = new SiteMapNode { SystemName = "Home", Title = "Admin", Visible = true };
        root.ChildNodes.Add(new SiteMapNode { SystemName = "Configuration", Title = "Configuration", Visible = true });
        foreach (var plugin in await pluginService.GetPluginsAsync<IAdminMenuPlugin>())
            await plugin.ManageSiteMapAsync(root);

        static string Render(SiteMapNode node) => $"<li>{(node.Url == null ? Encode(node.Title) : $"<a href=\"/{node.Url}\">{Encode(node.Title)}</a>")}" +
            (node.ChildNodes.Any() ? $"<ul>{string.Concat(node.ChildNodes.Where(n => n.Visible).Select(Render))}</ul>" : string.Empty) + "</li>";
        return Content($"<ul>{Render(root)}</ul>", "text/html");
    }

    [HttpGet("/Admin/Plugins")]
    public async Task<IActionResult> Plugins()
    {
        var installed = (await pluginService.GetPluginsAsync<IPlugin>()).Select(p => p.PluginDescriptor.SystemName).ToList();
        return Json(PluginService.Descriptors.Select(d => new { d.SystemName, d.FriendlyName, d.Group, d.Version, installed = installed.Contains(d.SystemName), primary = d.SystemName == taxSettings.ActiveTaxProviderSystemName }));
    }

    [HttpPost("/Admin/Plugins/Install")]
    public async Task<IActionResult> Install(string systemName)
    {
        await NopHost.InstallPluginAsync(HttpContext.RequestServices, systemName);
        return await Plugins();
    }

    [HttpPost("/Admin/Plugins/Uninstall")]
    public async Task<IActionResult> Uninstall(string systemName)
    {
        await NopHost.UninstallPluginAsync(HttpContext.RequestServices, systemName);
        return await Plugins();
    }

    [HttpPost("/Admin/Tax/MarkAsPrimaryProvider")]
    public async Task<IActionResult> MarkAsPrimaryProvider(string systemName)
    {
        taxSettings.ActiveTaxProviderSystemName = systemName;
        await settingService.SaveSettingAsync(taxSettings);
        return await Plugins();
    }
}
