/*
 * Checks the rules that StripeTaxManager and ConfigurationValidator apply: region filters, choice
 * of the tax address, minor-unit conversion, discount spreading, tax-rate derivation, tax-code
 * lookup and caching. All tests in the class share one StoreFactory through the class fixture. A
 * test that changes settings or customer or category attributes therefore sets them back before it
 * ends, so later tests still see the seeded state. WithManagerAsync resolves the manager inside a
 * host scope and hands it, together with that scope's services, to the test body.
 */
using System.Reflection;
using MelveVo.Plugin.Tax.StripeTax;
using MelveVo.Plugin.Tax.StripeTax.Domain;
using MelveVo.Plugin.Tax.StripeTax.Models.Configuration;
using MelveVo.Plugin.Tax.StripeTax.Services;
using MelveVo.Plugin.Tax.StripeTax.Validators;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Caching;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Tax;
using Stripe.Tax;

namespace StripeTax.Tests;

/// <summary>
/// The rules the jobs rest on, through StripeTaxManager and the validator
/// </summary>
public class RuleTests(StoreFactory factory) : IClassFixture<StoreFactory>
{
    /// <summary>
    /// The manager is resolved anew in each scope, so it picks up settings saved by earlier calls.
    /// </summary>
    protected Task<T> WithManagerAsync<T>(Func<StripeTaxManager, IServiceProvider, Task<T>> action) =>
        factory.RunAsync(services => action(services.GetRequiredService<StripeTaxManager>(), services));

    protected static Task<Customer> CustomerAsync(IServiceProvider services, int id) => services.GetRequiredService<ICustomerService>().GetCustomerByIdAsync(id);

    [Fact]
    public async Task Regions_AllowedCountriesAndStatesAndDeniedStates()
    {
        // Saves the three region settings (SetSettingsAsync also clears the caches), then checks
        // address 2, address 3 and a null address.
        async Task<bool[]> allowedAsync(string countries, string states, string deny)
        {
            await factory.SetSettingsAsync(settings => (settings.AllowCountryCodes, settings.AllowStateProvinceCodes, settings.DenyStateProvinceCodes) = (countries, states, deny));
            return await WithManagerAsync(async (manager, services) =>
            {
                var addresses = services.GetRequiredService<IAddressService>();
                return new[] { await manager.IsAddressAllowedAsync(await addresses.GetAddressByIdAsync(2)), await manager.IsAddressAllowedAsync(await addresses.GetAddressByIdAsync(3)), await manager.IsAddressAllowedAsync(null) };
            });
        }
        //Seattle (US-WA), Berlin (DE), no address
        Assert.Equal(new[] { true, true, true }, await allowedAsync("", "", ""));
        // "DEU" is a three-letter country code; it admits only Berlin, and the null address fails
        // as soon as any filter is set.
        Assert.Equal(new[] { false, true, false }, await allowedAsync("DEU", "", ""));
        // A state filter written as country-state ("US-WA") admits only Seattle.
        Assert.Equal(new[] { true, false, false }, await allowedAsync("", "US-WA", ""));
        // A denied state given without a country prefix ("WA") still rejects Seattle.
        Assert.Equal(new[] { false, true, false }, await allowedAsync("", "", "WA"));
        // The last call already emptied the allow lists, so resetting the deny list returns the
        // shared store to having no filters.
        await factory.SetSettingsAsync(settings => settings.DenyStateProvinceCodes = "");
    }

    [Fact]
    public async Task TaxAddress_PickupThenShippingThenBilling()
    {
        var contexts = await WithManagerAsync(async (manager, services) =>
        {
            var sam = await CustomerAsync(services, StoreTests.Sam);
            var cart = await services.GetRequiredService<IShoppingCartService>().GetShoppingCartAsync(sam, ShoppingCartType.ShoppingCart, 1);
            var shipping = await manager.GetTaxAddressContextAsync(sam, 1);
            // Passing only product 4's items makes the billing address the source instead of the
            // shipping address.
            var billing = await manager.GetTaxAddressContextAsync(sam, 1, cart.Where(item => item.ProductId == 4).ToList());
            // The guest has no address, so the source stays shipping and IsTaxAddressEntered is
            // false.
            var noAddress = await manager.GetTaxAddressContextAsync(await CustomerAsync(services, StoreTests.Guest), 1);

            var attributes = services.GetRequiredService<IGenericAttributeService>();
            // A selected pickup point replaces the shipping address as the tax address, while the
            // source still reads as shipping.
            await attributes.SaveAttributeAsync(sam, NopCustomerDefaults.SelectedPickupPointAttribute, new PickupPoint { Address = "1 Main St", City = "Portland", StateAbbreviation = "OR", CountryCode = "US" }, 1);
            var pickup = await manager.GetTaxAddressContextAsync(sam, 1);
            // Clearing the pickup point keeps later tests in the shared store on the plain
            // shipping address.
            await attributes.SaveAttributeAsync<PickupPoint>(sam, NopCustomerDefaults.SelectedPickupPointAttribute, null, 1);
            return new[] { shipping, billing, noAddress, pickup };
        });

        Assert.Equal([StripeTaxProDefaults.ShippingAddressSource, StripeTaxProDefaults.BillingAddressSource, StripeTaxProDefaults.ShippingAddressSource, StripeTaxProDefaults.ShippingAddressSource],
            contexts.Select(context => context.AddressSource));
        Assert.Equal([true, true, false, false], contexts.Select(context => context.IsTaxAddressEntered));
        Assert.True(contexts[0].IsCheckoutDataComplete);
        //the pickup point in the US has no postal code: incomplete
        Assert.Equal("Portland", contexts[3].TaxAddress.City);
        Assert.True(contexts[3].PickupPointSelected);
    }

    [Fact]
    public void MinorUnits_PerCurrency()
    {
        // The 1.005 USD midpoint becomes 101 cents, so it rounds away from zero (banker's rounding
        // would give 100). Currency codes ignore case ("jpy"). JPY has no minor unit, so 1234.5
        // becomes 1235. KWD has three decimals, so 1.2345 is 1234.5 minor units, yet the expected
        // value is 1230, a multiple of ten.
        Assert.Equal(101, StripeTaxManager.ToMinorUnits(1.005m, "USD"));
        Assert.Equal(1235, StripeTaxManager.ToMinorUnits(1234.5m, "jpy"));
        Assert.Equal(1230, StripeTaxManager.ToMinorUnits(1.2345m, "KWD"));
        // FromMinorUnits divides by 100 for EUR, by 1 for JPY and by 1000 for BHD.
        Assert.Equal(12.34m, StripeTaxManager.FromMinorUnits(1234, "EUR"));
        Assert.Equal(1234m, StripeTaxManager.FromMinorUnits(1234, "JPY"));
        Assert.Equal(1.234m, StripeTaxManager.FromMinorUnits(1234, "BHD"));
    }

    [Fact]
    public async Task Discount_SpreadOverTheDiscountableLinesWithTheRoundingOnTheLast()
    {
        var lines = await WithManagerAsync(async (manager, services) =>
        {
            var sam = await CustomerAsync(services, StoreTests.Sam);
            var attributes = services.GetRequiredService<IGenericAttributeService>();
            // A subtotal discount of 10 on the customer; it is set back to 0 once the options are
            // built.
            await attributes.SaveAttributeAsync(sam, NopCustomerDefaults.SubTotalDiscountAttribute, 10m);
            var cart = await services.GetRequiredService<IShoppingCartService>().GetShoppingCartAsync(sam, ShoppingCartType.ShoppingCart, 1);
            // UsePaymentMethodAdditionalFee adds the payment fee as its own line.
            var (options, _) = await manager.PrepareTaxTotalOptionsAsync(new TaxTotalRequest { Customer = sam, ShoppingCart = cart, StoreId = 1, UsePaymentMethodAdditionalFee = true });
            await attributes.SaveAttributeAsync(sam, NopCustomerDefaults.SubTotalDiscountAttribute, 0m);
            return options.LineItems.ToDictionary(line => line.Reference, line => line.Amount.Value);
        });

        //1000 off 4000 + 1500 + 5000 + 500 (the payment fee takes no discount)
        Assert.Equal(4000 - 363, lines["line_1_p1"]);
        Assert.Equal(1500 - 136, lines["line_2_p2"]);
        Assert.Equal(5000 - 454, lines["line_3_p4"]);
        // Each share rounds down: 4000 × 1000 / 11000 = 363.6 gives 363, 1500 gives 136 and 5000
        // gives 454. The last line takes the remainder, 1000 − 953 = 47, rather than its own share
        // of 45. The last line's reference is the only one starting with 'a'.
        Assert.Equal(500 - 47, lines.Single(line => line.Key.StartsWith('a')).Value);
        Assert.Equal(250, lines[StripeTaxProDefaults.ReferencePaymentFee]);
    }

    [Fact]
    public void TaxRate_FromTheBreakdownElseFromTheAmounts()
    {
        // GetTaxRatePercent is private and static, so it is reached through reflection.
        var rate = typeof(StripeTaxManager).GetMethod("GetTaxRatePercent", BindingFlags.NonPublic | BindingFlags.Static);
        static CalculationTaxBreakdown Line(long amount, string percent) => new() { Amount = amount, TaxRateDetails = new() { PercentageDecimal = percent } };

        // When every non-zero line carries a percentage, the rate is their sum, 5 + 7 = 12; the
        // zero-amount line without a percentage is ignored.
        Assert.Equal(12m, rate.Invoke(null, [new Calculation { TaxBreakdown = [Line(500, "5.0"), Line(700, "7.0"), Line(0, null)] }]));
        // A non-zero line without a percentage forces the rate from the amounts: 887 / (10887 −
        // 887) = 8.87%.
        Assert.Equal(8.87m, rate.Invoke(null, [new Calculation { TaxBreakdown = [Line(500, "5"), Line(387, null)], AmountTotal = 10887, TaxAmountExclusive = 887 }]));
        // With no percentage and no amounts, the rate is 0.
        Assert.Equal(0m, rate.Invoke(null, [new Calculation { TaxBreakdown = [Line(1, null)] }]));
    }

    [Fact]
    public async Task Validator_KeyPrefixTaxCodesAndCacheTimes()
    {
        var (bad, good) = await factory.RunAsync(async services =>
        {
            var validator = new ConfigurationValidator(services.GetRequiredService<ILocalizationService>());
            // Six errors are expected: a "pk_" key, three tax codes without the txcd_ form, and
            // two negative cache times.
            var bad = await validator.ValidateAsync(new ConfigurationModel { SecretKey = "pk_test_1", DefaultTaxCode = "food", ShippingTaxCode = "ship", PaymentFeeTaxCode = "fee", TaxTotalCacheTime = -1, TaxRateByAddressCacheTime = -1 });
            // A leading space and an uppercase prefix still pass, so the key is checked after
            // trimming and without regard to case.
            var good = await validator.ValidateAsync(new ConfigurationModel { SecretKey = " SK_LIVE_1", DefaultTaxCode = "txcd_99999999" });
            return (bad, good);
        });
        Assert.Equal(6, bad.Errors.Count);
        // Error messages are resolved through localization, so none of them is a raw resource key.
        Assert.DoesNotContain(bad.Errors, error => error.ErrorMessage.StartsWith("Plugins."));
        Assert.True(good.IsValid);
    }

    [Fact]
    public async Task TaxCode_FormatAndTheCategoryAttributeBeforeItsNameBeforeTheFallback()
    {
        // IsTaxCode trims and ignores case; bare digits and null are rejected.
        Assert.True(StripeTaxManager.IsTaxCode(" TXCD_10000000 "));
        Assert.False(StripeTaxManager.IsTaxCode("10000000"));
        Assert.False(StripeTaxManager.IsTaxCode(null));

        var codes = await WithManagerAsync(async (manager, services) =>
        {
            var books = await services.GetRequiredService<ITaxCategoryService>().GetTaxCategoryByIdAsync(1);
            var fallback = await manager.GetTaxCodeAsync(books.Id, "txcd_99999999");
            // The attribute is saved with a leading space and read back trimmed; it wins over the
            // fallback.
            await services.GetRequiredService<IGenericAttributeService>().SaveAttributeAsync(books, StripeTaxProDefaults.TaxCodeAttribute, " txcd_35010000");
            var attribute = await manager.GetTaxCodeAsync(books.Id, "txcd_99999999");
            await services.GetRequiredService<IGenericAttributeService>().SaveAttributeAsync<string>(books, StripeTaxProDefaults.TaxCodeAttribute, null);
            // Category 3 has no attribute and resolves to its own code rather than the fallback;
            // category 0 with the invalid fallback "none" gives null.
            return new[] { fallback, attribute, await manager.GetTaxCodeAsync(3, "txcd_99999999"), await manager.GetTaxCodeAsync(0, "none") };
        });
        Assert.Equal(["txcd_99999999", "txcd_35010000", "txcd_10103000", null], codes);
    }

    [Fact]
    public async Task Caches_PerAddressAndPerCartUntilCleared()
    {
        var requests = await WithManagerAsync(async (manager, services) =>
        {
            var logs = services.GetRequiredService<TaxTransactionLogService>();
            async Task<int> rateAsync(int customerId)
            {
                var customer = await CustomerAsync(services, customerId);
                // Each call that reaches Stripe logs one AddressTaxRate request, so the log count
                // tracks the API calls made.
                await manager.GetTaxRateAsync(new TaxRateRequest { Customer = customer, CurrentStoreId = 1 }, await manager.GetTaxAddressContextAsync(customer, 1));
                return (await logs.GetTaxTransactionLogsAsync((int)TaxRequestType.AddressTaxRate)).TotalCount;
            }
            var counts = new List<int> { await rateAsync(StoreTests.Sam), await rateAsync(StoreTests.Sam), await rateAsync(StoreTests.Lena) };
            await manager.ClearCachesAsync(false);
            counts.Add(await rateAsync(StoreTests.Sam));
            return counts;
        });
        // The second call for Sam is served from the per-address cache, Lena's address needs a new
        // request, and after ClearCachesAsync(false) Sam needs one again.
        Assert.Equal([1, 1, 2, 3], requests);

        var (sameCart, otherCart, cleared) = await factory.RunAsync(async services =>
        {
            var cache = services.GetRequiredService<IStaticCacheManager>();
            // Tax-total cache keys are built from the customer id and a cart hash.
            var key = cache.PrepareKeyForDefaultCache(StripeTaxProDefaults.TaxTotalCacheKey, StoreTests.Sam, "hash1");
            await cache.SetAsync(key, new StripeTaxTotal { TaxTotal = 1 });
            // A different cart hash misses, even for the same customer.
            var other = await cache.GetAsync<StripeTaxTotal>(cache.PrepareKeyForDefaultCache(StripeTaxProDefaults.TaxTotalCacheKey, StoreTests.Sam, "hash2"));
            var same = await cache.GetAsync<StripeTaxTotal>(cache.PrepareKeyForDefaultCache(StripeTaxProDefaults.TaxTotalCacheKey, StoreTests.Sam, "hash1"));
            // ClearCachesAsync(false) removes cached tax totals too, as the null read afterwards
            // shows.
            await services.GetRequiredService<StripeTaxManager>().ClearCachesAsync(false);
            return (same, other, await cache.GetAsync<StripeTaxTotal>(key));
        });
        Assert.NotNull(sameCart);
        Assert.Null(otherCart);
        Assert.Null(cleared);
    }
}
