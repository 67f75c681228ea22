/*
 * Seeds a fresh database with a small store through the host's repositories, setting service and
 * generic attribute service, then installs two tax plugins and makes the Stripe one the active tax
 * provider. The steps run in dependency order: currency, countries and states, an origin address
 * and the settings that point at it, an administrator, tax categories and products, customers with
 * carts, and checkout choices. Each insert must finish before the next step, because later rows
 * and settings take their foreign keys from the Ids of earlier ones. The plugin settings are
 * edited only after the plugins are installed.
 */
using MelveVo.Plugin.Tax.StripeTax;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Web.Host;

/// <summary>
/// The smallest store the plugin's jobs need: USD; the US, Canada and Germany; the administrator;
/// customers with addresses in two countries and one without; products in tax categories (one
/// tax-exempt); carts; a shipping option, a payment fee and a checkout attribute for one customer
/// </summary>
public static class ExampleStore
{
    /// <summary>
    /// Each entity is inserted as soon as it is built, so the method depends on InsertAsync filling
    /// in the entity's Id before the next line reads it.
    /// </summary>
    public static async Task CreateAsync(IServiceProvider services)
    {
        // Resolves the repository for T on each call and returns the same instance it inserted, so
        // a caller can read its new Id from the result.
        async Task<T> AddAsync<T>(T entity) where T : BaseEntity
        {
            await services.GetRequiredService<IRepository<T>>().InsertAsync(entity);
            return entity;
        }
        var settingService = services.GetRequiredService<ISettingService>();
        var attributes = services.GetRequiredService<IGenericAttributeService>();

        // The currency goes in first, because the saved currency settings take its Id as the
        // primary store currency.
        var usd = await AddAsync(new Currency { Name = "US Dollar", CurrencyCode = "USD" });
        await settingService.SaveSettingAsync(new CurrencySettings { PrimaryStoreCurrencyId = usd.Id });

        var us = await AddAsync(new Country { Name = "United States", TwoLetterIsoCode = "US", ThreeLetterIsoCode = "USA" });
        var canada = await AddAsync(new Country { Name = "Canada", TwoLetterIsoCode = "CA", ThreeLetterIsoCode = "CAN" });
        // Germany is the only country flagged SubjectToVat, so Lena's Berlin address is the only
        // customer address in a VAT country.
        var germany = await AddAsync(new Country { Name = "Germany", TwoLetterIsoCode = "DE", ThreeLetterIsoCode = "DEU", SubjectToVat = true });
        // Only Washington is kept in a variable, because the origin address and Sam's address use
        // it; no address below uses the other US or Canadian states.
        var washington = await AddAsync(new StateProvince { CountryId = us.Id, Name = "Washington", Abbreviation = "WA" });
        await AddAsync(new StateProvince { CountryId = us.Id, Name = "California", Abbreviation = "CA" });
        await AddAsync(new StateProvince { CountryId = us.Id, Name = "New York", Abbreviation = "NY" });
        await AddAsync(new StateProvince { CountryId = us.Id, Name = "Oregon", Abbreviation = "OR" });
        await AddAsync(new StateProvince { CountryId = canada.Id, Name = "Ontario", Abbreviation = "ON" });
        await AddAsync(new StateProvince { CountryId = canada.Id, Name = "British Columbia", Abbreviation = "BC" });

        // One Seattle address serves as both the shipping origin and the default tax address, so
        // the ShippingOrigin and DefaultTaxAddress origin types resolve to the same place in this
        // store.
        var origin = await AddAsync(new Address { Address1 = "400 Broad St", City = "Seattle", StateProvinceId = washington.Id, CountryId = us.Id, ZipPostalCode = "98109", CreatedOnUtc = DateTime.UtcNow });
        await settingService.SaveSettingAsync(new ShippingSettings { ShippingOriginAddressId = origin.Id, AllowPickupInStore = true });
        // Both flags are set so the shipping rate and the payment method fee count as taxable. The
        // settings are loaded again further down and only the provider is changed, so these values
        // are kept.
        await settingService.SaveSettingAsync(new TaxSettings { DefaultTaxAddressId = origin.Id, ShippingIsTaxable = true, PaymentMethodAdditionalFeeIsTaxable = true });
        // Stores the Manual payment method's extra fee under its raw setting key. Only Sam selects
        // Payments.Manual, so the fee only reaches his cart.
        await settingService.SetSettingAsync("paymentsettings.Payments.Manual.additionalfee", 2.5m);

        var administrators = await AddAsync(new CustomerRole { Name = "Administrators", SystemName = NopCustomerDefaults.AdministratorsRoleName });
        var admin = await AddAsync(new Customer { Email = "admin@example.com" });
        await AddAsync(new CustomerCustomerRoleMapping { CustomerId = admin.Id, CustomerRoleId = administrators.Id });

        var books = await AddAsync(new TaxCategory { Name = "Books", DisplayOrder = 1 });
        var clothing = await AddAsync(new TaxCategory { Name = "Clothing", DisplayOrder = 2 });
        // Unlike the other two categories, this one is named in Stripe tax code form. Its product
        // has no shipping flag and is in no cart.
        var software = await AddAsync(new TaxCategory { Name = "txcd_10103000", DisplayOrder = 3 });
        var book = await AddAsync(new Product { Name = "Novel", Sku = "BOOK-1", Price = 20m, TaxCategoryId = books.Id, IsShipEnabled = true });
        var shirt = await AddAsync(new Product { Name = "T-shirt", Sku = "SHIRT-1", Price = 15m, TaxCategoryId = clothing.Id, IsShipEnabled = true });
        await AddAsync(new Product { Name = "Photo editor", Sku = "SOFT-1", Price = 100m, TaxCategoryId = software.Id });
        // The gift card has no tax category but is marked tax-exempt.
        var giftCard = await AddAsync(new Product { Name = "Gift card", Sku = "GIFT-1", Price = 50m, IsTaxExempt = true });

        var seattle = await AddAsync(new Address { FirstName = "Sam", Address1 = "1st Ave 100", City = "Seattle", StateProvinceId = washington.Id, CountryId = us.Id, ZipPostalCode = "98101", CreatedOnUtc = DateTime.UtcNow });
        var berlin = await AddAsync(new Address { FirstName = "Lena", Address1 = "Unter den Linden 1", City = "Berlin", CountryId = germany.Id, ZipPostalCode = "10117", CreatedOnUtc = DateTime.UtcNow });
        var sam = await AddAsync(new Customer { Email = "sam@example.com", BillingAddressId = seattle.Id, ShippingAddressId = seattle.Id });
        var lena = await AddAsync(new Customer { Email = "lena@example.com", BillingAddressId = berlin.Id, ShippingAddressId = berlin.Id });
        // Has neither a billing nor a shipping address, which gives the cart jobs a customer with
        // no tax address.
        var noAddress = await AddAsync(new Customer { Email = "guest@example.com" });

        // Cart subtotals: Sam 2×20 + 15 + 50 = 105, of which the 50 gift card is exempt; Lena 20;
        // the guest 15. Every item is placed in store 1.
        foreach (var (customer, product, quantity) in new[] { (sam, book, 2), (sam, shirt, 1), (sam, giftCard, 1), (lena, book, 1), (noAddress, shirt, 1) })
            await AddAsync(new ShoppingCartItem { StoreId = 1, CustomerId = customer.Id, ProductId = product.Id, Quantity = quantity, ShoppingCartTypeId = (int)ShoppingCartType.ShoppingCart });

        // The checkout attribute is placed in the Books tax category, so its price adjustment is
        // taxed like goods rather than being left untaxed.
        var wrapping = await AddAsync(new CheckoutAttribute { Name = "Gift wrapping", TaxCategoryId = books.Id });
        var wrappingYes = await AddAsync(new CheckoutAttributeValue { AttributeId = wrapping.Id, Name = "Yes", PriceAdjustment = 5m });
        // Sam's checkout is complete: Ground shipping at 10, the Manual payment method, and
        // wrapping at 5. On top of his 105 in items, that adds 10 + 5 + 2.5.
        await attributes.SaveAttributeAsync(sam, NopCustomerDefaults.SelectedShippingOptionAttribute, new ShippingOption { Name = "Ground", Rate = 10m }, 1);
        await attributes.SaveAttributeAsync(sam, NopCustomerDefaults.SelectedPaymentMethodAttribute, "Payments.Manual", 1);
        // The XML names the attribute by its Id and the selected value by its Id, so it must be
        // built after both inserts above.
        await attributes.SaveAttributeAsync(sam, NopCustomerDefaults.CheckoutAttributes,
            $"<Attributes><CheckoutAttribute ID=\"{wrapping.Id}\"><CheckoutAttributeValue><Value>{wrappingYes.Id}</Value></CheckoutAttributeValue></CheckoutAttribute></Attributes>", 1);
        // Lena has chosen a shipping option but no payment method or checkout attribute, so her
        // checkout is only partly filled in.
        await attributes.SaveAttributeAsync(lena, NopCustomerDefaults.SelectedShippingOptionAttribute, new ShippingOption { Name = "Ground", Rate = 10m }, 1);

        //the plugin, primary, with a test key for the Stripe stand-in; and the host's own tax provider
        await NopHost.InstallPluginAsync(services, FixedRateTaxProvider.SystemName);
        // Installed after the fixed-rate provider, which stays available but is not the active
        // provider.
        await NopHost.InstallPluginAsync(services, StripeTaxProDefaults.SystemName);
        // Loads the settings after install and changes two values, so everything else that install
        // stored is kept. The test key begins with sk_test, the form that the secret key
        // validation message asks for.
        var stripeTaxSettings = await settingService.LoadSettingAsync<StripeTaxProSettings>();
        stripeTaxSettings.SecretKey = "sk_test_example";
        stripeTaxSettings.DefaultTaxCode = "txcd_99999999";
        await settingService.SaveSettingAsync(stripeTaxSettings);
        // Reloads TaxSettings instead of building a new object, so the values saved earlier in
        // this method survive while the active provider is switched to the Stripe plugin.
        var taxSettings = await settingService.LoadSettingAsync<TaxSettings>();
        taxSettings.ActiveTaxProviderSystemName = StripeTaxProDefaults.SystemName;
        await settingService.SaveSettingAsync(taxSettings);
    }
}
