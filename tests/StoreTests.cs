/*
 * Drives the store's calls into the plugin through host endpoints. Where the host stops at the
 * licence error, the tests call StripeTaxManager or the provider directly in a scope. One
 * StoreFactory serves the whole class, so orders, refunds and settings changes made in one test
 * stay in the database for the next. PlaceOrderWithTransactionAsync pairs placing an order through
 * the host with committing its tax by hand, and the refund, void, cancel and delete tests start
 * from that order.
 */
using System.Net.Http.Json;
using System.Text.Json;
using MelveVo.Plugin.Tax.StripeTax;
using MelveVo.Plugin.Tax.StripeTax.Domain;
using MelveVo.Plugin.Tax.StripeTax.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Orders;
using Nop.Services.Tax;

namespace StripeTax.Tests;

/// <summary>
/// The store's calls into the plugin (jobs 15-21, 25-27): the licence gate at each start, the work behind it
/// </summary>
public class StoreTests(StoreFactory factory) : IClassFixture<StoreFactory>
{
    /// <summary>
    /// Customer ids used across the tests; Guest has no tax address, as the rate tests show.
    /// </summary>
    public const int Sam = 2, Lena = 3, Guest = 4;
    /// <summary>
    /// The licence text the host reports, checked in page errors and in system warnings.
    /// </summary>
    public const string LicenceMessage = "no serial number is entered";

    protected async Task<JsonElement> PostAsync(string url) =>
        await (await factory.CreateClient().PostAsync(url, null)).Content.ReadFromJsonAsync<JsonElement>();

    /// <summary>
    /// Places the customer's cart as an order through the host, then commits its tax as the consumer would behind the gate
    /// </summary>
    protected async Task<int> PlaceOrderWithTransactionAsync(int customerId)
    {
        // The host places the order, but its licence check keeps the plugin from committing tax,
        // so the commit is made here.
        var orderId = (await PostAsync($"/Host/PlaceOrder?customerId={customerId}")).GetProperty("orderId").GetInt32();
        await factory.RunAsync(async services =>
        {
            var order = await services.GetRequiredService<IOrderService>().GetOrderByIdAsync(orderId);
            var (transaction, error) = await services.GetRequiredService<StripeTaxManager>().CreateOrderTaxTransactionAsync(order);
            // The error string becomes the assertion message when the commit fails.
            Assert.True(transaction != null, error);
        });
        return orderId;
    }

    protected static string[] Notes(JsonElement order) => order.GetProperty("notes").EnumerateArray().Select(n => n.GetString()).ToArray();

    [Fact]
    public async Task ProductTaxRate_GateThenRateForTheAddress()
    {
        var page = await factory.CreateClient().GetFromJsonAsync<JsonElement>($"/Host/TaxRate?productId=1&customerId={Sam}");
        // The endpoint stops at the licence check and returns its message as the first error.
        Assert.Contains(LicenceMessage, page.GetProperty("errors")[0].GetString());

        var (samRate, lenaRate, guestRate) = await factory.RunAsync(async services =>
        {
            var manager = services.GetRequiredService<StripeTaxManager>();
            var product = await services.GetRequiredService<IRepository<Product>>().GetByIdAsync(1);
            async Task<decimal> rateAsync(int customerId)
            {
                var customer = await services.GetRequiredService<ICustomerService>().GetCustomerByIdAsync(customerId);
                var request = new TaxRateRequest { Customer = customer, Product = product, TaxCategoryId = product.TaxCategoryId, CurrentStoreId = 1 };
                // Calling the manager directly skips the licence check and exercises the rate
                // lookup behind it.
                var (rate, error) = await manager.GetTaxRateAsync(request, await manager.GetTaxAddressContextAsync(customer, 1));
                Assert.Null(error);
                return rate;
            }
            return (await rateAsync(Sam), await rateAsync(Lena), await rateAsync(Guest));
        });
        Assert.Equal(10.25m, samRate);
        Assert.Equal(19m, lenaRate);
        //no address entered and no regions set: nothing to calculate
        Assert.Equal(0m, guestRate);
    }

    [Fact]
    public async Task ProductTaxRate_NoCustomerIsAnErrorAndNoAddressIsZero()
    {
        var (noCustomer, guest) = await factory.RunAsync(async services =>
        {
            var provider = services.GetRequiredService<StripeTaxProdProvider>();
            var guest = await services.GetRequiredService<ICustomerService>().GetCustomerByIdAsync(Guest);
            // An empty request has no customer and yields errors; a guest with a store id gets a
            // rate of 0 and no errors.
            return (await provider.GetTaxRateAsync(new TaxRateRequest()), await provider.GetTaxRateAsync(new TaxRateRequest { Customer = guest, CurrentStoreId = 1 }));
        });
        Assert.NotEmpty(noCustomer.Errors);
        Assert.Empty(guest.Errors);
        Assert.Equal(0, guest.TaxRate);
    }

    [Fact]
    public async Task CartTaxTotal_GateThenCalculationOfTheCart()
    {
        var page = await factory.CreateClient().GetFromJsonAsync<JsonElement>($"/Host/TaxTotal?customerId={Sam}");
        Assert.Contains(LicenceMessage, page.GetProperty("errors")[0].GetString());

        var (options, total) = await factory.RunAsync(async services =>
        {
            var manager = services.GetRequiredService<StripeTaxManager>();
            var customer = await services.GetRequiredService<ICustomerService>().GetCustomerByIdAsync(Sam);
            var cart = await services.GetRequiredService<IShoppingCartService>().GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, 1);
            var (options, error) = await manager.PrepareTaxTotalOptionsAsync(new TaxTotalRequest { Customer = customer, ShoppingCart = cart, StoreId = 1, UsePaymentMethodAdditionalFee = true });
            Assert.Null(error);
            return (options, (await manager.CreateTaxTotalCalculationAsync(options)).TaxTotal);
        });
        //2 novels 40, T-shirt 15, gift card (exempt) 50, wrapping 5, payment fee 2.50; shipping 10
        Assert.Equal([4000L, 1500, 5000, 500, 250], options.LineItems.Select(line => line.Amount.Value));
        // The third line, the gift card, is sent with the nontaxable code.
        Assert.Equal(StripeTaxProDefaults.NontaxableTaxCode, options.LineItems[2].TaxCode);
        Assert.Equal(1000, options.ShippingCost.Amount);
        // At 10.25%: 40 gives 4.10, 15 gives 1.5375 ≈ 1.54, 5 gives 0.51, 2.50 gives 0.26 and the
        // 10 shipping gives 1.03. The exempt gift card adds nothing, so the total is 7.44.
        Assert.Equal(4.10m + 1.54m + 0.51m + 0.26m + 1.03m, total.TaxTotal);
        Assert.Equal(10.25m, Assert.Single(total.TaxRates).Key);
    }

    [Fact]
    public async Task OrderPlaced_GateThenTransactionKeptOnTheOrder()
    {
        var placed = await PostAsync($"/Host/PlaceOrder?customerId={Sam}");
        // With the licence check closed, the placed order gets no note and no transaction id.
        Assert.Empty(Notes(placed));
        Assert.Equal(JsonValueKind.Null, placed.GetProperty("transactionId").ValueKind);

        var orderId = await PlaceOrderWithTransactionAsync(Lena);
        var result = await factory.CreateClient().GetFromJsonAsync<JsonElement>($"/Host/Order?orderId={orderId}");
        Assert.StartsWith("tax_", result.GetProperty("transactionId").GetString());
        Assert.StartsWith("taxcalc_", result.GetProperty("calculationId").GetString());
        Assert.Contains("Tax was committed with Stripe transaction", Assert.Single(Notes(result)));
    }

    [Fact]
    public async Task OrderRefunded_PartialThenWhatRemainsThenNothing()
    {
        var orderId = await PlaceOrderWithTransactionAsync(Lena);
        // Refunding 5 is recorded as partial. A refund of 1000 is then reported as 25.00 USD, what
        // was left. A further refund of 1 adds no note.
        Assert.Contains("(partial)", Notes(await PostAsync($"/Host/Refund?orderId={orderId}&amount=5"))[^1]);
        var rest = Notes(await PostAsync($"/Host/Refund?orderId={orderId}&amount=1000"));
        Assert.Contains("amount: 25.00 USD", rest[^1]);
        Assert.Equal(rest.Length, Notes(await PostAsync($"/Host/Refund?orderId={orderId}&amount=1")).Length);
    }

    [Fact]
    public async Task OrderVoided_FullReversal()
    {
        var orderId = await PlaceOrderWithTransactionAsync(Lena);
        // A void reverses the whole transaction.
        Assert.Contains("(full)", Notes(await PostAsync($"/Host/Void?orderId={orderId}"))[^1]);
    }

    [Fact]
    public async Task OrderCancelled_ReversalWithTheReason()
    {
        var orderId = await PlaceOrderWithTransactionAsync(Lena);
        var cancelled = await PostAsync($"/Host/Cancel?orderId={orderId}");
        Assert.Equal("Cancelled", cancelled.GetProperty("status").GetString());
        Assert.Contains("reason: Customer cancelled", Notes(cancelled)[^1]);
    }

    [Fact]
    public async Task OrderDeleted_ReversalOnlyWhenThereIsATransaction()
    {
        var orderId = await PlaceOrderWithTransactionAsync(Lena);
        Assert.Contains("reason: Deleted order", Notes(await PostAsync($"/Host/Delete?orderId={orderId}"))[^1]);

        var without = (await PostAsync($"/Host/PlaceOrder?customerId={Lena}")).GetProperty("orderId").GetInt32();
        // Deleting an order that has no transaction adds no note.
        Assert.Empty(Notes(await PostAsync($"/Host/Delete?orderId={without}")));
    }

    [Fact]
    public async Task AdminMenu_HoldsTheConfigurationLink()
    {
        var menu = await factory.CreateClient().GetStringAsync("/Admin/Menu");
        Assert.Contains("<a href=\"/Admin/StripeTax/Configure\">Configuration</a>", menu);
    }

    [Fact]
    public async Task SystemWarnings_ListTheLicenceMessage()
    {
        var warnings = await factory.CreateClient().GetStringAsync("/Admin/SystemWarnings");
        Assert.Contains(LicenceMessage, warnings);
    }

    [Fact]
    public async Task StripeRequests_WrittenToTheLogAndTheDebugFile()
    {
        // Both flags stay on in the shared store for later tests in this class.
        await factory.SetSettingsAsync(settings => settings.showDebugInfo = settings.EnableLogging = true);
        var (logs, file) = await factory.RunAsync(async services =>
        {
            // Loading the tax settings makes a connection-test request to Stripe, which both the
            // log table and the debug file record.
            Assert.NotNull((await services.GetRequiredService<StripeTaxManager>().GetTaxSettingsAsync()).Settings);
            var logs = await services.GetRequiredService<TaxTransactionLogService>().GetTaxTransactionLogsAsync((int)TaxRequestType.ConnectionTest);
            return (logs, await services.GetRequiredService<MelveVo.Plugin.Tax.StripeTax.Logger.ZENDATRALogger>().ReadAllBytesAsync());
        });
        Assert.Equal(200, logs[0].StatusCode);
        Assert.Contains(StripeTaxProDefaults.SettingsUrl, logs[0].Url);
        Assert.Contains("ConnectionTest > Status Code 200", System.Text.Encoding.UTF8.GetString(file));
    }
}
