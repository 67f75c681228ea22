// Stand-in for nopCommerce's store services (customers, directory, catalog, orders, cart, payment,
// shipping totals, checkout attributes, tax, plugins): plain queries over the stand-in's database.
using System.Xml.Linq;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Data;
using Nop.Services.Attributes;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Tax;

namespace Nop.Services.Customers
{
    public interface ICustomerService
    {
        Task<Customer> GetCustomerByIdAsync(int customerId);
        Task<IList<CustomerRole>> GetCustomerRolesAsync(Customer customer);
    }
}

namespace Nop.Services.Directory
{
    public interface ICountryService
    {
        Task<IList<Country>> GetAllCountriesAsync();
        Task<Country> GetCountryByAddressAsync(Address address);
        Task<Country> GetCountryByTwoLetterIsoCodeAsync(string twoLetterIsoCode);
    }

    public interface IStateProvinceService
    {
        Task<IList<StateProvince>> GetStateProvincesByCountryIdAsync(int countryId);
        Task<StateProvince> GetStateProvinceByAddressAsync(Address address);
        Task<StateProvince> GetStateProvinceByAbbreviationAsync(string abbreviation, int? countryId = null);
    }

    public interface ICurrencyService
    {
        Task<Currency> GetCurrencyByIdAsync(int currencyId);
    }
}

namespace Nop.Services.Catalog
{
    public interface IProductService
    {
        Task<Product> GetProductByIdAsync(int productId);
        Task<string> FormatSkuAsync(Product product, string attributesXml = null);
    }
}

namespace Nop.Services.Orders
{
    public interface IOrderService
    {
        Task<Order> GetOrderByIdAsync(int orderId);
        Task InsertOrderAsync(Order order);
        Task UpdateOrderAsync(Order order);
        Task DeleteOrderAsync(Order order);
        Task<IList<OrderItem>> GetOrderItemsAsync(int orderId);
        Task InsertOrderItemAsync(OrderItem orderItem);
        Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId);
        Task InsertOrderNoteAsync(OrderNote orderNote);
    }

    public interface IShoppingCartService
    {
        Task<IList<ShoppingCartItem>> GetShoppingCartAsync(Customer customer, ShoppingCartType shoppingCartType, int storeId = 0);
        Task<(decimal subTotal, decimal discountAmount)> GetSubTotalAsync(ShoppingCartItem shoppingCartItem, bool includeDiscounts);
        Task<bool> ShoppingCartRequiresShippingAsync(IList<ShoppingCartItem> shoppingCart);
    }

    public interface IOrderTotalCalculationService
    {
        Task<(decimal? shippingTotal, decimal taxRate, decimal discountAmount)> GetShoppingCartShippingTotalAsync(IList<ShoppingCartItem> cart, bool includingTax);
        Task<(decimal discountAmount, decimal subTotalWithoutDiscount, decimal subTotalWithDiscount)> GetShoppingCartSubTotalAsync(IList<ShoppingCartItem> cart, bool includingTax);
    }
}

namespace Nop.Services.Payments
{
    public interface IPaymentService
    {
        Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart, string paymentMethodSystemName);
    }
}

namespace Nop.Services.Attributes
{
    public interface IAttributeParser<TAttribute, TAttributeValue>
    {
        IAsyncEnumerable<(TAttribute attribute, IAsyncEnumerable<TAttributeValue> values)> ParseAttributeValues(string attributesXml);
    }
}

namespace Nop.Services.Tax
{
    public interface ITaxCategoryService
    {
        Task<IList<TaxCategory>> GetAllTaxCategoriesAsync();
        Task<TaxCategory> GetTaxCategoryByIdAsync(int taxCategoryId);
        Task InsertTaxCategoryAsync(TaxCategory taxCategory);
        Task UpdateTaxCategoryAsync(TaxCategory taxCategory);
        Task DeleteTaxCategoryAsync(TaxCategory taxCategory);
    }

    public class TaxRateRequest
    {
        public Customer Customer { get; set; }
        public Product Product { get; set; }
        public int TaxCategoryId { get; set; }
        public Address Address { get; set; }
        public decimal Price { get; set; }
        public int CurrentStoreId { get; set; }
    }

    public class TaxRateResult
    {
        public decimal TaxRate { get; set; }
        public IList<string> Errors { get; set; } = new List<string>();
        public bool Success => !Errors.Any();
    }

    public class TaxTotalRequest
    {
        public IList<ShoppingCartItem> ShoppingCart { get; set; }
        public Customer Customer { get; set; }
        public int StoreId { get; set; }
        public bool UsePaymentMethodAdditionalFee { get; set; }
    }

    public class TaxTotalResult
    {
        public decimal TaxTotal { get; set; }
        public SortedDictionary<decimal, decimal> TaxRates { get; set; } = new();
        public IList<string> Errors { get; set; } = new List<string>();
    }

    public interface ITaxProvider : IPlugin
    {
        Task<TaxRateResult> GetTaxRateAsync(TaxRateRequest taxRateRequest);
        Task<TaxTotalResult> GetTaxTotalAsync(TaxTotalRequest taxTotalRequest);
    }

    public interface ITaxPluginManager
    {
        Task<IList<ITaxProvider>> LoadAllPluginsAsync(Customer customer = null, int storeId = 0);
        Task<ITaxProvider> LoadPrimaryPluginAsync(Customer customer = null, int storeId = 0);
        Task<bool> IsPluginActiveAsync(string systemName, Customer customer = null, int storeId = 0);
    }

    /// <summary>
    /// The installed tax providers; the active one is named by TaxSettings
    /// </summary>
    public class TaxPluginManager(IPluginService pluginService, TaxSettings taxSettings) : ITaxPluginManager
    {
        /// <summary>
        /// Both filters are ignored here, so every installed tax provider is returned for any
        /// customer in any store; nopCommerce passes the customer and store on and drops plugins
        /// limited to other stores or customer roles.
        /// </summary>
        public async Task<IList<ITaxProvider>> LoadAllPluginsAsync(Customer customer = null, int storeId = 0) =>
            (await pluginService.GetPluginsAsync<ITaxProvider>()).ToList();

        public async Task<ITaxProvider> LoadPrimaryPluginAsync(Customer customer = null, int storeId = 0) =>
            (await LoadAllPluginsAsync()).FirstOrDefault(plugin => plugin.PluginDescriptor.SystemName == taxSettings.ActiveTaxProviderSystemName);

        public async Task<bool> IsPluginActiveAsync(string systemName, Customer customer = null, int storeId = 0) =>
            systemName == taxSettings.ActiveTaxProviderSystemName && (await LoadPrimaryPluginAsync()) != null;
    }
}

namespace Nop.Services.Plugins
{
    /// <summary>
    /// What plugin.json says of a plugin
    /// </summary>
    public class PluginDescriptor
    {
        public string SystemName { get; set; }
        public string FriendlyName { get; set; }
        public string Group { get; set; }
        public string Version { get; set; }
        public string FileName { get; set; }
        public Type PluginType { get; set; }
    }

    public interface IPlugin
    {
        PluginDescriptor PluginDescriptor { get; set; }
        string GetConfigurationPageUrl();
        Task InstallAsync();
        Task UninstallAsync();
        Task UpdateAsync(string currentVersion, string targetVersion);
    }

    public abstract class BasePlugin : IPlugin
    {
        public virtual PluginDescriptor PluginDescriptor { get; set; }
        public virtual string GetConfigurationPageUrl() => null;
        public virtual Task InstallAsync() => Task.CompletedTask;
        public virtual Task UninstallAsync() => Task.CompletedTask;
        public virtual Task UpdateAsync(string currentVersion, string targetVersion) => Task.CompletedTask;
    }

    public interface IPluginService
    {
        Task<IEnumerable<T>> GetPluginsAsync<T>(bool installedOnly = true) where T : class, IPlugin;
        Task<string> GetInstalledVersionAsync(PluginDescriptor descriptor);
        Task SetInstalledVersionAsync(PluginDescriptor descriptor, string version);
    }

    /// <summary>
    /// The loaded plugins; the installed ones and their versions are kept as settings
    /// </summary>
    public class PluginService(IServiceProvider serviceProvider, ISettingService settingService) : IPluginService
    {
        public static List<PluginDescriptor> Descriptors { get; set; } = [];

        /// <summary>
        /// Installation here is a setting under this key holding the version, and a plugin counts
        /// as installed when that value is not empty; nopCommerce keeps its list of installed
        /// plugins in App_Data/plugins.json.
        /// </summary>
        protected static string Key(PluginDescriptor descriptor) => $"plugins.installed.{descriptor.SystemName}";

        public async Task<IEnumerable<T>> GetPluginsAsync<T>(bool installedOnly = true) where T : class, IPlugin
        {
            var plugins = new List<T>();
            foreach (var descriptor in Descriptors.Where(d => typeof(T).IsAssignableFrom(d.PluginType)))
            {
                if (installedOnly && string.IsNullOrEmpty(await GetInstalledVersionAsync(descriptor)))
                    continue;
                var plugin = (T)serviceProvider.GetRequiredService(descriptor.PluginType);
                plugin.PluginDescriptor = descriptor;
                plugins.Add(plugin);
            }
            return plugins;
        }

        public Task<string> GetInstalledVersionAsync(PluginDescriptor descriptor) => settingService.GetSettingByKeyAsync<string>(Key(descriptor));

        public Task SetInstalledVersionAsync(PluginDescriptor descriptor, string version) => settingService.SetSettingAsync(Key(descriptor), version);
    }
}

namespace Nop.Services
{
    /// <summary>
    /// One plain implementation of the store services, over the repositories of the current scope
    /// </summary>
    public class StoreDataService(IServiceProvider serviceProvider, IGenericAttributeService genericAttributeService, ISettingService settingService, IWorkContext workContext) :
        IAddressService, ICustomerService, ICountryService, IStateProvinceService, ICurrencyService, IProductService, IOrderService,
        IShoppingCartService, IOrderTotalCalculationService, IPaymentService, ITaxCategoryService, IPermissionService,
        IAttributeParser<CheckoutAttribute, CheckoutAttributeValue>
    {
        protected IRepository<T> Repository<T>() where T : BaseEntity => serviceProvider.GetRequiredService<IRepository<T>>();

        public Task<Address> GetAddressByIdAsync(int addressId) => Repository<Address>().GetByIdAsync(addressId);

        public Task<Customer> GetCustomerByIdAsync(int customerId) => Repository<Customer>().GetByIdAsync(customerId);

        public async Task<IList<CustomerRole>> GetCustomerRolesAsync(Customer customer)
        {
            var roleIds = (await Repository<CustomerCustomerRoleMapping>().GetAllAsync(q => q.Where(m => m.CustomerId == customer.Id))).Select(m => m.CustomerRoleId).ToList();
            return await Repository<CustomerRole>().GetAllAsync(q => q.Where(role => roleIds.Contains(role.Id)));
        }

        /// <summary>
        /// The permission name is ignored: any customer in the Administrators role passes every
        /// check and no one else passes any; nopCommerce looks up the permission record and the
        /// roles mapped to it.
        /// </summary>
        public async Task<bool> AuthorizeAsync(string permissionSystemName) =>
            (await GetCustomerRolesAsync(await workContext.GetCurrentCustomerAsync())).Any(role => role.SystemName == NopCustomerDefaults.AdministratorsRoleName);

        public Task<IList<Country>> GetAllCountriesAsync() => Repository<Country>().GetAllAsync(q => q.OrderBy(c => c.Name));

        public Task<Country> GetCountryByAddressAsync(Address address) => Repository<Country>().GetByIdAsync(address?.CountryId);

        public async Task<Country> GetCountryByTwoLetterIsoCodeAsync(string twoLetterIsoCode) =>
            (await Repository<Country>().GetAllAsync(q => q.Where(c => c.TwoLetterIsoCode == twoLetterIsoCode))).FirstOrDefault();

        public Task<IList<StateProvince>> GetStateProvincesByCountryIdAsync(int countryId) =>
            Repository<StateProvince>().GetAllAsync(q => q.Where(s => s.CountryId == countryId).OrderBy(s => s.Name));

        public Task<StateProvince> GetStateProvinceByAddressAsync(Address address) => Repository<StateProvince>().GetByIdAsync(address?.StateProvinceId);

        public async Task<StateProvince> GetStateProvinceByAbbreviationAsync(string abbreviation, int? countryId = null) =>
            (await Repository<StateProvince>().GetAllAsync(q => q.Where(s => s.Abbreviation == abbreviation && (countryId == null || s.CountryId == countryId)))).FirstOrDefault();

        public Task<Currency> GetCurrencyByIdAsync(int currencyId) => Repository<Currency>().GetByIdAsync(currencyId);

        public Task<Product> GetProductByIdAsync(int productId) => Repository<Product>().GetByIdAsync(productId);

        /// <summary>
        /// Always the product's own SKU, with the attributes ignored; nopCommerce uses the SKU of a
        /// matching attribute combination when there is one.
        /// </summary>
        public Task<string> FormatSkuAsync(Product product, string attributesXml = null) => Task.FromResult(product?.Sku);

        public Task<Order> GetOrderByIdAsync(int orderId) => Repository<Order>().GetByIdAsync(orderId);
        public Task InsertOrderAsync(Order order) => Repository<Order>().InsertAsync(order);
        public Task UpdateOrderAsync(Order order) => Repository<Order>().UpdateAsync(order);
        public Task DeleteOrderAsync(Order order) => Repository<Order>().DeleteAsync(order);
        public Task<IList<OrderItem>> GetOrderItemsAsync(int orderId) => Repository<OrderItem>().GetAllAsync(q => q.Where(i => i.OrderId == orderId));
        public Task InsertOrderItemAsync(OrderItem orderItem) => Repository<OrderItem>().InsertAsync(orderItem);
        public Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId) => Repository<OrderNote>().GetAllAsync(q => q.Where(n => n.OrderId == orderId));
        public Task InsertOrderNoteAsync(OrderNote orderNote) => Repository<OrderNote>().InsertAsync(orderNote);

        public Task<IList<ShoppingCartItem>> GetShoppingCartAsync(Customer customer, ShoppingCartType shoppingCartType, int storeId = 0) =>
            Repository<ShoppingCartItem>().GetAllAsync(q => q.Where(i => i.CustomerId == customer.Id && i.ShoppingCartTypeId == (int)shoppingCartType && (storeId == 0 || i.StoreId == storeId)));

        /// <summary>
        /// Price times quantity only, with a zero discount whatever includeDiscounts says;
        /// nopCommerce also adds attribute price adjustments and applies tier prices and discounts.
        /// </summary>
        public async Task<(decimal subTotal, decimal discountAmount)> GetSubTotalAsync(ShoppingCartItem shoppingCartItem, bool includeDiscounts) =>
            (((await GetProductByIdAsync(shoppingCartItem.ProductId))?.Price ?? 0) * shoppingCartItem.Quantity, 0);

        public async Task<bool> ShoppingCartRequiresShippingAsync(IList<ShoppingCartItem> shoppingCart)
        {
            foreach (var item in shoppingCart)
                if ((await GetProductByIdAsync(item.ProductId))?.IsShipEnabled == true)
                    return true;
            return false;
        }

        /// <summary>
        /// The rate of the customer's selected shipping option
        /// </summary>
        public async Task<(decimal? shippingTotal, decimal taxRate, decimal discountAmount)> GetShoppingCartShippingTotalAsync(IList<ShoppingCartItem> cart, bool includingTax)
        {
            if (!cart.Any() || !await ShoppingCartRequiresShippingAsync(cart))
                return (0, 0, 0);
            var customer = await GetCustomerByIdAsync(cart[0].CustomerId);
            // Only the rate stored with the selected option counts, untaxed whatever includingTax
            // says and with no discount, and the total is null when nothing is selected;
            // nopCommerce computes the total through its shipping providers and adds tax when
            // asked.
            var option = await genericAttributeService.GetAttributeAsync<ShippingOption>(customer, NopCustomerDefaults.SelectedShippingOptionAttribute, cart[0].StoreId);
            return (option?.Rate, 0, 0);
        }

        /// <summary>
        /// The subtotal, less the discount kept on the customer
        /// </summary>
        public async Task<(decimal discountAmount, decimal subTotalWithoutDiscount, decimal subTotalWithDiscount)> GetShoppingCartSubTotalAsync(IList<ShoppingCartItem> cart, bool includingTax)
        {
            var subTotal = 0m;
            foreach (var item in cart)
                subTotal += (await GetSubTotalAsync(item, true)).subTotal;
            var customer = cart.Any() ? await GetCustomerByIdAsync(cart[0].CustomerId) : null;
            // The discount is the customer's generic attribute capped at the subtotal, and
            // includingTax is ignored: with a subtotal of 50 and a stored 80 the result is (50,
            // 50, 0).
            var discount = customer == null ? 0 : Math.Min(subTotal, await genericAttributeService.GetAttributeAsync<decimal>(customer, NopCustomerDefaults.SubTotalDiscountAttribute));
            return (discount, subTotal, subTotal - discount);
        }

        /// <summary>
        /// The fee comes from a setting named after the payment method, and the cart is ignored;
        /// nopCommerce asks the payment plugin itself for the fee.
        /// </summary>
        public Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart, string paymentMethodSystemName) =>
            settingService.GetSettingByKeyAsync<decimal>($"paymentsettings.{paymentMethodSystemName}.additionalfee");

        public Task<IList<TaxCategory>> GetAllTaxCategoriesAsync() => Repository<TaxCategory>().GetAllAsync(q => q.OrderBy(c => c.DisplayOrder).ThenBy(c => c.Id));
        public Task<TaxCategory> GetTaxCategoryByIdAsync(int taxCategoryId) => Repository<TaxCategory>().GetByIdAsync(taxCategoryId);
        public Task InsertTaxCategoryAsync(TaxCategory taxCategory) => Repository<TaxCategory>().InsertAsync(taxCategory);
        public Task UpdateTaxCategoryAsync(TaxCategory taxCategory) => Repository<TaxCategory>().UpdateAsync(taxCategory);
        public Task DeleteTaxCategoryAsync(TaxCategory taxCategory) => Repository<TaxCategory>().DeleteAsync(taxCategory);

        /// <summary>
        /// Reads &lt;Attributes&gt;&lt;CheckoutAttribute ID="1"&gt;&lt;CheckoutAttributeValue&gt;&lt;Value&gt;2&lt;/Value&gt;...
        /// </summary>
        public async IAsyncEnumerable<(CheckoutAttribute attribute, IAsyncEnumerable<CheckoutAttributeValue> values)> ParseAttributeValues(string attributesXml)
        {
            if (string.IsNullOrEmpty(attributesXml))
                yield break;
            foreach (var node in XDocument.Parse(attributesXml).Root!.Elements("CheckoutAttribute"))
            {
                var attribute = await Repository<CheckoutAttribute>().GetByIdAsync((int?)node.Attribute("ID"));
                if (attribute == null)
                    continue;
                var valueIds = node.Elements("CheckoutAttributeValue").Select(value => (int)value.Element("Value")).ToList();
                var values = await Repository<CheckoutAttributeValue>().GetAllAsync(q => q.Where(v => v.AttributeId == attribute.Id && valueIds.Contains(v.Id)));
                yield return (attribute, values.ToAsyncEnumerable());
            }
        }
    }
}
