using System.Collections;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using MelveVo.Plugin.Tax.StripeTax.Domain;
using MelveVo.Plugin.Tax.StripeTax.Logger;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Caching;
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
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Tax;
using Stripe;
using Stripe.Tax;
using Address = Nop.Core.Domain.Common.Address;
using Customer = Nop.Core.Domain.Customers.Customer;

namespace MelveVo.Plugin.Tax.StripeTax.Services;

/// <summary>
/// Represents manager of Stripe Tax plugin
/// </summary>
public class StripeTaxManager
{
    #region Fields

    protected readonly StripeTaxProSettings _stripeTaxSettings;
    protected readonly CurrencySettings _currencySettings;
    protected readonly ZENDATRALogger _zendatraLogger;
    protected readonly IAddressService _addressService;
    protected readonly IAttributeParser<CheckoutAttribute, CheckoutAttributeValue> _checkoutAttributeParser;
    protected readonly ICountryService _countryService;
    protected readonly ICurrencyService _currencyService;
    protected readonly ICustomerService _customerService;
    protected readonly IGenericAttributeService _genericAttributeService;
    protected readonly IHttpClientFactory _httpClientFactory;
    protected readonly ILogger _logger;
    protected readonly IOrderService _orderService;
    protected readonly IOrderTotalCalculationService _orderTotalCalculationService;
    protected readonly IPaymentService _paymentService;
    protected readonly IProductService _productService;
    protected readonly IRepository<GenericAttribute> _genericAttributeRepository;
    protected readonly IShoppingCartService _shoppingCartService;
    protected readonly IStateProvinceService _stateProvinceService;
    protected readonly IStaticCacheManager _staticCacheManager;
    protected readonly ITaxCategoryService _taxCategoryService;
    protected readonly IWorkContext _workContext;
    protected readonly ShippingSettings _shippingSettings;
    protected readonly TaxSettings _taxSettings;
    protected readonly TaxTransactionLogService _taxTransactionLogService;

    protected StripeClient _client;

    #endregion

    #region Ctor

    public StripeTaxManager(StripeTaxProSettings stripeTaxSettings,
        CurrencySettings currencySettings,
        ZENDATRALogger zendatraLogger,
        IAddressService addressService,
        IAttributeParser<CheckoutAttribute, CheckoutAttributeValue> checkoutAttributeParser,
        ICountryService countryService,
        ICurrencyService currencyService,
        ICustomerService customerService,
        IGenericAttributeService genericAttributeService,
        IHttpClientFactory httpClientFactory,
        ILogger logger,
        IOrderService orderService,
        IOrderTotalCalculationService orderTotalCalculationService,
        IPaymentService paymentService,
        IProductService productService,
        IRepository<GenericAttribute> genericAttributeRepository,
        IShoppingCartService shoppingCartService,
        IStateProvinceService stateProvinceService,
        IStaticCacheManager staticCacheManager,
        ITaxCategoryService taxCategoryService,
        IWorkContext workContext,
        ShippingSettings shippingSettings,
        TaxSettings taxSettings,
        TaxTransactionLogService taxTransactionLogService)
    {
        _stripeTaxSettings = stripeTaxSettings;
        _currencySettings = currencySettings;
        _zendatraLogger = zendatraLogger;
        _addressService = addressService;
        _checkoutAttributeParser = checkoutAttributeParser;
        _countryService = countryService;
        _currencyService = currencyService;
        _customerService = customerService;
        _genericAttributeService = genericAttributeService;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
        _orderService = orderService;
        _orderTotalCalculationService = orderTotalCalculationService;
        _paymentService = paymentService;
        _productService = productService;
        _genericAttributeRepository = genericAttributeRepository;
        _shoppingCartService = shoppingCartService;
        _stateProvinceService = stateProvinceService;
        _staticCacheManager = staticCacheManager;
        _taxCategoryService = taxCategoryService;
        _workContext = workContext;
        _shippingSettings = shippingSettings;
        _taxSettings = taxSettings;
        _taxTransactionLogService = taxTransactionLogService;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Gets the Stripe client (created on first use)
    /// </summary>
    protected StripeClient Client
    {
        get
        {
            if (_client == null)
            {
                var (name, url, version) = StripeTaxProDefaults.AppInfo;
                var httpClient = new SystemNetHttpClient(_httpClientFactory.CreateClient(StripeTaxProDefaults.HttpClientName), 2,
                    new AppInfo { Name = name, Version = version, Url = url }, false);
                _client = new StripeClient(_stripeTaxSettings.SecretKey, httpClient: httpClient);
            }

            return _client;
        }
    }

    /// <summary>
    /// Handle a Stripe function and catch the resulting errors
    /// </summary>
    /// <param name="function">The function to handle</param>
    /// <param name="logErrors">Whether to log any errors</param>
    /// <returns>
    /// A task that represents the asynchronous operation
    /// The task result contains the Stripe function result and the error
    /// </returns>
    protected async Task<(TResult Result, string Error)> HandleFunctionAsync<TResult>(Func<Task<TResult>> function, bool logErrors = true)
    {
        try
        {
            //ensure that plugin is configured
            if (!IsConfigured())
                throw new NopException("Tax provider is not configured");

            var result = await function();

            return (result, default);
        }
        catch (Exception exception)
        {
            var errorMessage = exception.Message;

            //process Stripe exception
            if (exception is StripeException { StripeError: not null } stripeException)
            {
                var stripeError = stripeException.StripeError;

                errorMessage = stripeError.Message ?? exception.Message;

                var errors = new List<string>();

                //Include error code to make it easier for Stripe support to diagnose logged issues
                if (!string.IsNullOrEmpty(stripeError.Code))
                    errors.Add($"Code {stripeError.Code}");

                //the parameter with the issue, if any
                if (!string.IsNullOrEmpty(stripeError.Param))
                    errors.Add($"Param {stripeError.Param}");

                if (errors.Any())
                    errorMessage += $" ({string.Join(", ", errors)})";
            }

            if (_stripeTaxSettings.showDebugInfo)
                await _zendatraLogger.LogMessageAsync(StripeTaxProDefaults.SystemName + " - " + errorMessage);

            //error report to merchant
            if (!logErrors)
                return (Result: default, Error: errorMessage);

            await _logger.ErrorAsync($"{StripeTaxProDefaults.SystemName} - {errorMessage}", exception, await _workContext.GetCurrentCustomerAsync());

            return (Result: default, Error: errorMessage);
        }
    }

    /// <summary>
    /// Send the request to Stripe API and log the transaction
    /// </summary>
    /// <param name="requestType">Stripe request type (used to categorize log entries)</param>
    /// <param name="endpoint">The API endpoint that the request was sent to</param>
    /// <param name="options">The Stripe options for the request</param>
    /// <param name="request">The Stripe request</param>
    /// <returns>
    /// A task that represents the asynchronous operation
    /// The task result contains the entity returned from Stripe
    /// </returns>
    protected async Task<TEntity> RequestAsync<TEntity>(TaxRequestType requestType, string endpoint, object options, Func<Task<TEntity>> request) where TEntity : StripeEntity
    {
        var requestBody = SerializeOptions(options);

        try
        {
            var entity = await request()
                ?? throw new NopException("Stripe response object is missing for the API request.");
            var response = entity.StripeResponse;

            await LogRequestAsync(requestType, endpoint, requestBody, (int?)response?.StatusCode ?? (int)HttpStatusCode.OK,
                responseBody: response?.Content, requestId: response?.RequestId);

            return entity;
        }
        catch (StripeException exception)
        {
            var response = exception.StripeResponse;

            await LogRequestAsync(requestType, endpoint, requestBody, (int)exception.HttpStatusCode,
                responseBody: response?.Content ?? exception.Message, requestId: response?.RequestId);

            throw;
        }
    }

    /// <summary>
    /// Serialize the given options as JSON, for logging and cache keying
    /// </summary>
    protected static string SerializeOptions(object options)
    {
        if (options == null)
            return string.Empty;

        try
        {
            var settings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };

            return JsonConvert.SerializeObject(options, Formatting.Indented, settings);
        }
        catch
        {
            return options.ToString();
        }
    }

    /// <summary>
    /// Log a request/response when the debug logging and/or logging toggles are enabled
    /// </summary>
    protected async Task LogRequestAsync(TaxRequestType requestType, string endpoint, string requestBody, int statusCode, string responseBody, string requestId)
    {
        var url = string.IsNullOrEmpty(requestId) ? endpoint : $"{endpoint} ({requestId})";

        if (_stripeTaxSettings.showDebugInfo)
            await _zendatraLogger.LogMessageAsync($"{requestType} > Status Code {statusCode} -- {url}{Environment.NewLine}{requestBody}{Environment.NewLine}{responseBody}");

        if (!_stripeTaxSettings.EnableLogging)
            return;

        try
        {
            var customer = await _workContext.GetCurrentCustomerAsync();

            await _taxTransactionLogService.InsertTaxTransactionLogAsync(new TaxTransactionLog
            {
                RequestTypeId = (int)requestType,
                StatusCode = statusCode,
                Url = url,
                RequestMessage = requestBody,
                ResponseMessage = responseBody,
                CustomerId = customer?.Id ?? 0,
                CreatedDateUtc = DateTime.UtcNow
            });
        }
        catch (Exception exception)
        {
            //saving the log entry failed, report it as a warning
            await _logger.WarningAsync($"{StripeTaxProDefaults.SystemName} - Log transaction failed: {exception.Message}", exception);
        }
    }

    /// <summary>
    /// Get the three-letter ISO code of the primary store currency
    /// </summary>
    protected async Task<string> GetCurrencyCodeAsync()
    {
        //primary store currency
        var currency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
        if (string.IsNullOrEmpty(currency?.CurrencyCode))
            throw new NopException("Primary store currency is not set");

        return currency.CurrencyCode;
    }

    /// <summary>
    /// Gets the value indicating whether prices displayed to a customer include tax
    /// </summary>
    protected string TaxBehavior => _taxSettings.PricesIncludeTax ? "inclusive" : "exclusive";

    /// <summary>
    /// Null if empty, otherwise trimmed and truncated to the given length
    /// </summary>
    protected static string NullIfEmpty(string value, int maxLength = 500)
    {
        return string.IsNullOrWhiteSpace(value) ? null : CommonHelper.EnsureMaximumLength(value.Trim(), maxLength);
    }

    /// <summary>
    /// Parse the given percentage (e.g. 8.75) to a decimal value
    /// </summary>
    protected static decimal? ParseRate(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : (decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var rate) ? rate : null);
    }

    /// <summary>
    /// Parse the given comma-separated codes to a case-insensitive set
    /// </summary>
    protected static HashSet<string> ParseCodes(string value)
    {
        return (value ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(code => code.ToUpperInvariant()).ToHashSet();
    }

    /// <summary>
    /// Get the address to calculate tax for the given order (pickup, shipping or billing)
    /// </summary>
    protected async Task<(Address address, string addressSource)> GetTaxAddressAsync(Order order)
    {
        if (order.PickupInStore && order.PickupAddressId.HasValue)
        {
            var pickupAddress = await _addressService.GetAddressByIdAsync(order.PickupAddressId.Value);
            if (pickupAddress != null)
                return (pickupAddress, StripeTaxProDefaults.ShippingAddressSource);
        }

        if (order.ShippingAddressId.HasValue)
        {
            var shippingAddress = await _addressService.GetAddressByIdAsync(order.ShippingAddressId.Value);
            if (shippingAddress != null)
                return (shippingAddress, StripeTaxProDefaults.ShippingAddressSource);
        }

        return (await _addressService.GetAddressByIdAsync(order.BillingAddressId), StripeTaxProDefaults.BillingAddressSource);
    }

    /// <summary>
    /// Determine whether the given address contains all the fields used to calculate tax
    /// </summary>
    protected async Task<bool> IsTaxAddressCompleteAsync(Address address)
    {
        if (address?.CountryId is null or 0)
            return false;

        var country = await _countryService.GetCountryByAddressAsync(address);
        if (string.IsNullOrEmpty(country?.TwoLetterIsoCode))
            return false;

        return !(string.Equals(country.TwoLetterIsoCode, "US", StringComparison.OrdinalIgnoreCase)
                 || string.Equals(country.TwoLetterIsoCode, "CA", StringComparison.OrdinalIgnoreCase))
               || !string.IsNullOrWhiteSpace(address.ZipPostalCode);
    }

    /// <summary>
    /// Get the address of the origin of goods/services
    /// </summary>
    protected async Task<Address> GetOriginAddressAsync()
    {
        return _stripeTaxSettings.TaxOriginAddressType switch
        {
            TaxOriginAddressType.ShippingOrigin => await _addressService.GetAddressByIdAsync(_shippingSettings.ShippingOriginAddressId),
            TaxOriginAddressType.DefaultTaxAddress => await _addressService.GetAddressByIdAsync(_taxSettings.DefaultTaxAddressId),
            _ => null
        };
    }

    /// <summary>
    /// Describes why the configured origin address cannot be used; null when usable.
    /// The Stripe head-office location is always usable
    /// </summary>
    public async Task<string> GetOriginAddressIssueAsync()
    {
        if (_stripeTaxSettings.TaxOriginAddressType == TaxOriginAddressType.StripeHeadOffice)
            return null;

        var address = await GetOriginAddressAsync();
        if (address == null)
            return "the configured tax origin address is not set";

        var country = await _countryService.GetCountryByAddressAsync(address);
        if (string.IsNullOrEmpty(country?.TwoLetterIsoCode))
            return "the configured tax origin address has no country set";

        if ((string.Equals(country.TwoLetterIsoCode, "US", StringComparison.OrdinalIgnoreCase)
             || string.Equals(country.TwoLetterIsoCode, "CA", StringComparison.OrdinalIgnoreCase))
            && string.IsNullOrWhiteSpace(address.ZipPostalCode))
            return "the configured tax origin address has no postal code";

        return null;
    }

    /// <summary>
    /// Map the given nopCommerce address to a Stripe address
    /// </summary>
    protected async Task<AddressOptions> MapAddressAsync(Address address)
    {
        if (address == null)
            return null;

        var country = await _countryService.GetCountryByAddressAsync(address);
        if (string.IsNullOrEmpty(country?.TwoLetterIsoCode))
            return null;

        var state = await _stateProvinceService.GetStateProvinceByAddressAsync(address);

        return new AddressOptions
        {
            Country = country.TwoLetterIsoCode.ToUpperInvariant(),
            State = NullIfEmpty(state?.Abbreviation, 50),
            City = NullIfEmpty(address.City, 100),
            Line1 = NullIfEmpty(address.Address1, 200),
            Line2 = NullIfEmpty(address.Address2, 200),
            PostalCode = NullIfEmpty(address.ZipPostalCode, 20)
        };
    }

    /// <summary>
    /// Validate that the mapped address contains the fields required by Stripe Tax (postal code for US/CA)
    /// </summary>
    protected static void CheckAddressDetails(AddressOptions address)
    {
        if (address == null)
            throw new NopException("The address used to calculate tax is not set");

        if ((string.Equals(address.Country, "US", StringComparison.OrdinalIgnoreCase) || string.Equals(address.Country, "CA", StringComparison.OrdinalIgnoreCase))
            && string.IsNullOrEmpty(address.PostalCode))
            throw new NopException("A postal code is required to calculate tax for addresses in the United States and Canada");
    }

    /// <summary>
    /// Get the tax exemption override for the given customer, or null when taxable
    /// </summary>
    protected async Task<string> GetTaxabilityOverrideAsync(Customer customer, Address address)
    {
        if (customer == null)
            return null;

        //EU VAT exemption
        if (_taxSettings.EuVatEnabled
            && _taxSettings.EuVatAllowVatExemption
            && address != null
            && customer.VatNumberStatusId == (int)VatNumberStatus.Valid)
        {
            var country = await _countryService.GetCountryByAddressAsync(address);
            if (country?.SubjectToVat == true && country.Id != _taxSettings.EuVatShopCountryId)
                return "reverse_charge";
        }

        if (customer.IsTaxExempt)
            return "customer_exempt";

        if ((await _customerService.GetCustomerRolesAsync(customer)).Any(role => role.TaxExempt))
            return "customer_exempt";

        return null;
    }

    /// <summary>
    /// Prepare the Stripe calculation options for the given order items and order totals
    /// </summary>
    /// <param name="forEstimate">True to include shipping and payment fees in the calculation only when configured as taxable</param>
    protected async Task<CalculationCreateOptions> PrepareCalculationOptionsAsync(Customer customer, Address address, string addressSource,
        Order order, IList<OrderItem> orderItems, bool forEstimate = false)
    {
        var currencyCode = await GetCurrencyCodeAsync();
        var inclusive = _taxSettings.PricesIncludeTax;

        var calculationAddress = await MapAddressAsync(address);
        CheckAddressDetails(calculationAddress);

        var options = new CalculationCreateOptions
        {
            Currency = currencyCode.ToLowerInvariant(),
            CustomerDetails = new CalculationCustomerDetailsOptions
            {
                Address = calculationAddress,
                AddressSource = addressSource,
                TaxabilityOverride = await GetTaxabilityOverrideAsync(customer, address)
            },
            LineItems = new List<CalculationLineItemOptions>()
        };

        //the origin of goods/services can only be configured via the origin address fields
        var originAddress = await GetOriginAddressAsync();
        var originAddressOptions = await MapAddressAsync(originAddress);

        if (originAddressOptions != null)
            options.ShipFromDetails = new CalculationShipFromDetailsOptions { Address = originAddressOptions };

        var lines = new List<TaxLine>();

        //order items
        var index = 0;
        foreach (var orderItem in orderItems)
        {
            var product = await _productService.GetProductByIdAsync(orderItem.ProductId);
            var amount = inclusive ? orderItem.PriceInclTax : orderItem.PriceExclTax;
            var line = new TaxLine
            {
                Reference = $"line_{++index}_p{orderItem.ProductId}", //up to 500 chars, unique within a calculation
                AmountMinor = ToMinorUnits(amount, currencyCode),
                Quantity = Math.Max(orderItem.Quantity, 1),
                TaxCode = product?.IsTaxExempt == true ? StripeTaxProDefaults.NontaxableTaxCode
                    : await GetTaxCodeAsync(product?.TaxCategoryId ?? 0, _stripeTaxSettings.DefaultTaxCode),
                Discountable = true
            };
            line.Metadata[StripeTaxProDefaults.MetadataProductId] = orderItem.ProductId.ToString();
            if (product != null)
            {
                var sku = await _productService.FormatSkuAsync(product, orderItem.AttributesXml);
                if (!string.IsNullOrEmpty(sku))
                    line.Metadata[StripeTaxProDefaults.MetadataSku] = CommonHelper.EnsureMaximumLength(sku, 500);
            }

            if (!string.IsNullOrEmpty(product?.Name))
                line.Metadata[StripeTaxProDefaults.MetadataProductName] = CommonHelper.EnsureMaximumLength(product.Name, 500);

            lines.Add(line);
        }

        //checkout attributes
        if (!string.IsNullOrEmpty(order.CheckoutAttributesXml))
        {
            await foreach (var (attribute, attributeValues) in _checkoutAttributeParser.ParseAttributeValues(order.CheckoutAttributesXml))
            {
                await foreach (var value in attributeValues)
                {
                    var line = new TaxLine
                    {
                        Reference = $"a{attribute.Id}_v{value.Id}",
                        AmountMinor = ToMinorUnits(value.PriceAdjustment, currencyCode),
                        Quantity = 1,
                        TaxCode = attribute.IsTaxExempt ? StripeTaxProDefaults.NontaxableTaxCode
                            : await GetTaxCodeAsync(attribute.TaxCategoryId, _stripeTaxSettings.DefaultTaxCode),
                        Discountable = true
                    };
                    line.Metadata[StripeTaxProDefaults.MetadataProductName] = CommonHelper.EnsureMaximumLength($"{attribute.Name}: {value.Name}", 500);

                    lines.Add(line);
                }
            }
        }

        //payment method additional fee
        var paymentFee = inclusive ? order.PaymentMethodAdditionalFeeInclTax : order.PaymentMethodAdditionalFeeExclTax;
        if (paymentFee > decimal.Zero && (!forEstimate || _taxSettings.PaymentMethodAdditionalFeeIsTaxable))
        {
            var line = new TaxLine
            {
                Reference = StripeTaxProDefaults.ReferencePaymentFee,
                AmountMinor = ToMinorUnits(paymentFee, currencyCode),
                Quantity = 1,
                TaxCode = _taxSettings.PaymentMethodAdditionalFeeIsTaxable
                    ? await GetTaxCodeAsync(_taxSettings.PaymentMethodAdditionalFeeTaxClassId, PaymentFeeFallbackTaxCode)
                    : StripeTaxProDefaults.NontaxableTaxCode,
                Discountable = false
            };
            line.Metadata[StripeTaxProDefaults.MetadataProductName] = StripeTaxProDefaults.ReferencePaymentFee;
            if (!forEstimate && !string.IsNullOrEmpty(order.PaymentMethodSystemName))
                line.Metadata[StripeTaxProDefaults.MetadataPaymentMethod] = CommonHelper.EnsureMaximumLength(order.PaymentMethodSystemName, 500);

            lines.Add(line);
        }

        //discount (distributed across the discountable lines to prevent over-taxing)
        var discount = inclusive ? order.OrderSubTotalDiscountInclTax : order.OrderSubTotalDiscountExclTax;
        ApplyDiscount(lines, ToMinorUnits(discount, currencyCode));

        foreach (var line in lines.Where(line => line.AmountMinor > 0))
        {
            options.LineItems.Add(new CalculationLineItemOptions
            {
                Amount = line.AmountMinor,
                Quantity = line.Quantity,
                Reference = line.Reference,
                TaxBehavior = TaxBehavior,
                TaxCode = line.TaxCode,
                Metadata = line.Metadata.Any() ? line.Metadata : null
            });
        }

        //shipping
        var shipping = inclusive ? order.OrderShippingInclTax : order.OrderShippingExclTax;
        if (shipping > decimal.Zero && (!forEstimate || _taxSettings.ShippingIsTaxable))
        {
            options.ShippingCost = new CalculationShippingCostOptions
            {
                Amount = ToMinorUnits(shipping, currencyCode),
                TaxBehavior = TaxBehavior,
                TaxCode = _taxSettings.ShippingIsTaxable
                    ? await GetTaxCodeAsync(_taxSettings.ShippingTaxClassId, _stripeTaxSettings.ShippingTaxCode)
                    : StripeTaxProDefaults.NontaxableTaxCode
            };
        }

        return options;
    }

    /// <summary>
    /// Distribute the order discount across the discountable lines
    /// </summary>
    protected static void ApplyDiscount(List<TaxLine> lines, long discountMinor)
    {
        if (discountMinor <= 0)
            return;

        var discountableLines = lines.Where(line => line.Discountable && line.AmountMinor > 0).ToList();
        var discountableTotal = discountableLines.Sum(line => line.AmountMinor);
        if (discountableTotal <= 0)
            return;

        discountMinor = Math.Min(discountMinor, discountableTotal);
        long applied = 0;

        for (var i = 0; i < discountableLines.Count; i++)
        {
            var line = discountableLines[i];
            //apply the last portion to the final line to absorb any rounding difference
            var portion = i == discountableLines.Count - 1
                ? discountMinor - applied
                : (long)Math.Floor(discountMinor * (decimal)line.AmountMinor / discountableTotal);

            portion = Math.Min(portion, line.AmountMinor);
            line.AmountMinor -= portion;
            applied += portion;
        }
    }

    /// <summary>
    /// Determine whether the given calculation has nothing to calculate (avoids empty calculation errors)
    /// </summary>
    public static bool IsEmpty(CalculationCreateOptions options)
    {
        return !(options.LineItems?.Any() ?? false) && options.ShippingCost == null;
    }

    /// <summary>
    /// Get the hash of the API key, current minute and request (used to detect duplicate Stripe requests)
    /// </summary>
    public string GetRequestHash(CalculationCreateOptions options)
    {
        //make sure the Stripe request will be sent again no later than in 1 minute
        var hash = $"{_stripeTaxSettings.SecretKey}{DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture)}{SerializeOptions(options)}";

        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(hash)));
    }

    /// <summary>
    /// Map the given Stripe calculation to our total object
    /// </summary>
    protected static StripeTaxTotal MapTaxTotal(Calculation calculation, string currencyCode)
    {
        var taxTotal = new StripeTaxTotal
        {
            CalculationId = calculation.Id,
            ExpiresAtUtc = calculation.ExpiresAt,
            TaxTotal = FromMinorUnits(calculation.TaxAmountExclusive + calculation.TaxAmountInclusive, currencyCode)
        };

        //sum up the amounts per rate returned by the tax breakdown (skips zero amounts)
        foreach (var breakdown in calculation.TaxBreakdown ?? new List<CalculationTaxBreakdown>())
        {
            if (breakdown.Amount == 0)
                continue;

            var rate = ParseRate(breakdown.TaxRateDetails?.PercentageDecimal) ?? decimal.Zero;
            var rateTax = FromMinorUnits(breakdown.Amount, currencyCode);

            if (taxTotal.TaxRates.ContainsKey(rate))
                taxTotal.TaxRates[rate] += rateTax;
            else
                taxTotal.TaxRates.Add(rate, rateTax);
        }

        return taxTotal;
    }

    /// <summary>
    /// Gets the tax rate represented by the calculation breakdown
    /// </summary>
    protected static decimal GetTaxRatePercent(Calculation calculation)
    {
        //sum up the effective percentages returned by the tax breakdown;
        //when a percentage is missing, fall back to the amount/taxable-amount ratio below
        var ratePercent = decimal.Zero;
        var allRatesResolved = true;

        foreach (var breakdown in calculation.TaxBreakdown ?? new List<CalculationTaxBreakdown>())
        {
            if (breakdown.Amount <= 0)
                continue;

            var rate = ParseRate(breakdown.TaxRateDetails?.PercentageDecimal);
            if (rate == null)
            {
                allRatesResolved = false;
                break;
            }

            ratePercent += rate.Value;
        }

        if (allRatesResolved)
            return ratePercent;

        //otherwise resolve the rate from the calculated amounts
        var taxableAmount = calculation.AmountTotal - calculation.TaxAmountExclusive;

        return taxableAmount > 0
            ? Math.Round((decimal)calculation.TaxAmountExclusive / taxableAmount * 100, 4)
            : decimal.Zero;
    }

    /// <summary>
    /// Send a calculation request using a probe amount to resolve the tax rate of the given address
    /// </summary>
    protected async Task<Calculation> CreateProbeCalculationAsync(Address address, string addressSource, Customer customer,
        string taxCode, bool expandLineItems, TaxRequestType requestType)
    {
        var currencyCode = await GetCurrencyCodeAsync();

        var calculationAddress = await MapAddressAsync(address);

        CheckAddressDetails(calculationAddress);

        var options = new CalculationCreateOptions
        {
            Currency = currencyCode.ToLowerInvariant(),
            CustomerDetails = new CalculationCustomerDetailsOptions
            {
                Address = calculationAddress,
                AddressSource = addressSource,
                TaxabilityOverride = customer != null ? await GetTaxabilityOverrideAsync(customer, address) : null
            },
            LineItems = new List<CalculationLineItemOptions>
            {
                new()
                {
                    Amount = ToMinorUnits(StripeTaxProDefaults.TaxRateProbeAmount, currencyCode),
                    Quantity = 1,
                    Reference = "tax_rate",
                    TaxBehavior = "exclusive",
                    TaxCode = taxCode
                }
            }
        };

        //ship-from address
        var originAddress = await GetOriginAddressAsync();
        var originAddressOptions = await MapAddressAsync(originAddress);

        if (originAddressOptions != null)
            options.ShipFromDetails = new CalculationShipFromDetailsOptions { Address = originAddressOptions };

        if (expandLineItems)
            options.AddExpand(StripeTaxProDefaults.ExpandLineItems);

        return await RequestAsync(requestType, StripeTaxProDefaults.CalculationsUrl, options, () => new CalculationService(Client).CreateAsync(options));
    }

    #endregion

    #region Methods

    /// <summary>
    /// Determine whether plugin is configured
    /// </summary>
    public bool IsConfigured()
    {
        return !string.IsNullOrWhiteSpace(_stripeTaxSettings.SecretKey);
    }

    /// <summary>
    /// Determine whether the secret key uses test mode
    /// </summary>
    public bool IsTestMode()
    {
        return _stripeTaxSettings.SecretKey?.Contains(StripeTaxProDefaults.SecretTestPrefix, StringComparison.OrdinalIgnoreCase) == true;
    }

    /// <summary>
    /// Verify that the configured API key works with Stripe Tax
    /// </summary>
    /// <returns>
    /// A task that represents the asynchronous operation
    /// The task result contains the tax settings and the error
    /// </returns>
    public async Task<(Settings Settings, string Error)> GetTaxSettingsAsync()
    {
        return await HandleFunctionAsync(() => RequestAsync(TaxRequestType.ConnectionTest, StripeTaxProDefaults.SettingsUrl, null,
            () => new SettingsService(Client).GetAsync(new SettingsGetOptions())), logErrors: false);
    }

    /// <summary>
    /// Get the tax codes across all pages and cache the result
    /// </summary>
    /// <returns>
    /// A task that represents the asynchronous operation
    /// The task result contains the list of tax codes
    /// </returns>
    public async Task<List<StripeTaxCodeInfo>> GetTaxCodesAsync()
    {
        if (!IsConfigured())
            return null;

        //cache separately for test and live mode
        var key = _staticCacheManager.PrepareKeyForDefaultCache(StripeTaxProDefaults.TaxCodesCacheKey, IsTestMode());
        key.CacheTime = StripeTaxProDefaults.TaxCodesCacheTime;

        var taxCodes = await _staticCacheManager.GetAsync<List<StripeTaxCodeInfo>>(key, null);
        if (taxCodes != null)
            return taxCodes;

        taxCodes = (await HandleFunctionAsync(async () =>
        {
            var result = new List<StripeTaxCodeInfo>();

            var service = new TaxCodeService(Client);
            await foreach (var taxCode in service.ListAutoPagingAsync(new TaxCodeListOptions { Limit = 100 }))
                result.Add(new StripeTaxCodeInfo { Id = taxCode.Id, Name = taxCode.Name, Description = taxCode.Description });

            if (_stripeTaxSettings.showDebugInfo)
                await _zendatraLogger.LogMessageAsync($"GetTaxCodes > Retrieved {result.Count} tax code(s) from Stripe.");

            return result.OrderBy(taxCode => taxCode.Name).ToList();
        }, logErrors: true)).Result;

        if (taxCodes?.Any() ?? false)
            await _staticCacheManager.SetAsync(key, taxCodes);

        return taxCodes;
    }

    /// <summary>
    /// Clear all tax total, tax rate (all linked entries) and tax code caches
    /// </summary>
    public async Task ClearCachesAsync(bool includeTaxCodes = true)
    {
        await _staticCacheManager.RemoveByPrefixAsync(StripeTaxProDefaults.TaxRateCacheKeyPrefix);
        await _staticCacheManager.RemoveByPrefixAsync(StripeTaxProDefaults.TaxTotalCacheKeyPrefix);

        if (includeTaxCodes)
            await _staticCacheManager.RemoveByPrefixAsync(StripeTaxProDefaults.TaxCodesCacheKeyPrefix);
    }

    /// <summary>
    /// Gets the Stripe tax code used for the payment method additional fee when no tax class is available
    /// </summary>
    protected string PaymentFeeFallbackTaxCode => IsTaxCode(_stripeTaxSettings.PaymentFeeTaxCode)
        ? _stripeTaxSettings.PaymentFeeTaxCode : _stripeTaxSettings.DefaultTaxCode;

    /// <summary>
    /// Get the Stripe tax code of the given nopCommerce tax class (or fallback)
    /// </summary>
    /// <param name="taxCategoryId">Tax class identifier</param>
    /// <param name="fallbackTaxCode">Fallback tax code</param>
    /// <returns>
    /// A task that represents the asynchronous operation
    /// The task result contains the tax code identifier (if found)
    /// </returns>
    public async Task<string> GetTaxCodeAsync(int taxCategoryId, string fallbackTaxCode = null)
    {
        var taxCategory = taxCategoryId > 0 ? await _taxCategoryService.GetTaxCategoryByIdAsync(taxCategoryId) : null;
        if (taxCategory != null)
        {
            var attribute = await _genericAttributeService.GetAttributeAsync<string>(taxCategory, StripeTaxProDefaults.TaxCodeAttribute);
            if (IsTaxCode(attribute))
                return attribute.Trim();

            if (IsTaxCode(taxCategory.Name))
                return taxCategory.Name.Trim();
        }

        return IsTaxCode(fallbackTaxCode) ? fallbackTaxCode.Trim() : default;
    }

    /// <summary>
    /// Determine whether the given value is a Stripe tax code identifier
    /// </summary>
    public static bool IsTaxCode(string value)
    {
        return !string.IsNullOrWhiteSpace(value) && value.Trim().StartsWith(StripeTaxProDefaults.TaxCodePrefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Delete the tax attributes created by the plugin
    /// </summary>
    public async Task DeleteAttributesAsync()
    {
        await _genericAttributeRepository.DeleteAsync(attribute =>
            attribute.Key == StripeTaxProDefaults.TaxCodeAttribute
            || attribute.Key == StripeTaxProDefaults.CalculationIdAttribute
            || attribute.Key == StripeTaxProDefaults.TransactionIdAttribute
            || attribute.Key == StripeTaxProDefaults.ReversedAmountAttribute);
    }

    #region Currency conversion

    //ISO 4217 three-letter currency codes with zero decimal places (https://docs.stripe.com/currencies#zero-decimal)
    private static readonly HashSet<string> _zeroDecimalCurrencies = new(StringComparer.OrdinalIgnoreCase)
    {
        "BIF", "CLP", "DJF", "GNF", "JPY", "KMF", "KRW", "MGA", "PYG", "RWF", "UGX", "VND", "VUV", "XAF", "XOF", "XPF"
    };

    //ISO 4217 three-letter currency codes with three decimal places
    private static readonly HashSet<string> _threeDecimalCurrencies = new(StringComparer.OrdinalIgnoreCase)
    {
        "BHD", "JOD", "KWD", "OMR", "TND"
    };

    /// <summary>
    /// Convert the given amount to the minor currency unit (as Stripe requires an integer amount)
    /// </summary>
    public static long ToMinorUnits(decimal amount, string currencyCode)
    {
        if (_zeroDecimalCurrencies.Contains(currencyCode))
            return (long)Math.Round(amount, 0, MidpointRounding.AwayFromZero);

        if (_threeDecimalCurrencies.Contains(currencyCode))
            return (long)Math.Round(amount * 100, 0, MidpointRounding.AwayFromZero) * 10;

        return (long)Math.Round(amount * 100, 0, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Convert the given amount in the minor currency unit back to the primary currency
    /// </summary>
    public static decimal FromMinorUnits(long amount, string currencyCode)
    {
        if (_zeroDecimalCurrencies.Contains(currencyCode))
            return amount;

        if (_threeDecimalCurrencies.Contains(currencyCode))
            return (decimal)amount / 1000;

        return (decimal)amount / 100;
    }

    #endregion

    #region Shopping cart tax

    /// <summary>
    /// Prepare the tax address and checkout context (what drives whether tax is shown as estimated on the cart)
    /// </summary>
    /// <param name="customer">The customer</param>
    /// <param name="storeId">The store identifier (used to load the shopping cart when it is not provided)</param>
    /// <param name="cart">The customer's shopping cart (loaded from the given store when not provided)</param>
    /// <returns>
    /// A task that represents the asynchronous operation
    /// The task result contains the checkout tax context
    /// </returns>
    public async Task<TaxTotalContext> GetTaxAddressContextAsync(Customer customer, int storeId, IList<ShoppingCartItem> cart = null)
    {
        cart ??= await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, storeId);

        var context = new TaxTotalContext
        {
            RequiresShipping = await _shoppingCartService.ShoppingCartRequiresShippingAsync(cart)
        };

        var billingAddress = customer.BillingAddressId.HasValue
            ? await _addressService.GetAddressByIdAsync(customer.BillingAddressId.Value) : null;
        var selectedAddress = customer.ShippingAddressId.HasValue
            ? await _addressService.GetAddressByIdAsync(customer.ShippingAddressId.Value) : null;

        var pickupPoint = _shippingSettings.AllowPickupInStore
            ? await _genericAttributeService.GetAttributeAsync<PickupPoint>(customer, NopCustomerDefaults.SelectedPickupPointAttribute, storeId) : null;
        var shippingOption = await _genericAttributeService.GetAttributeAsync<ShippingOption>(customer, NopCustomerDefaults.SelectedShippingOptionAttribute, storeId);

        context.PickupPointSelected = pickupPoint != null;
        context.ShippingMethodSelected = !string.IsNullOrEmpty(shippingOption?.Name);

        if (context.RequiresShipping)
        {
            context.AddressSource = StripeTaxProDefaults.ShippingAddressSource;

            if (pickupPoint != null)
            {
                var country = await _countryService.GetCountryByTwoLetterIsoCodeAsync(pickupPoint.CountryCode);
                var state = await _stateProvinceService.GetStateProvinceByAbbreviationAsync(pickupPoint.StateAbbreviation, country?.Id);

                context.TaxAddress = new Address
                {
                    Address1 = pickupPoint.Address,
                    City = pickupPoint.City,
                    County = pickupPoint.County,
                    CountryId = country?.Id,
                    StateProvinceId = state?.Id,
                    ZipPostalCode = pickupPoint.ZipPostalCode,
                    CreatedOnUtc = DateTime.UtcNow
                };
            }
            else
                context.TaxAddress = selectedAddress;
        }
        else
        {
            context.AddressSource = StripeTaxProDefaults.BillingAddressSource;
            context.TaxAddress = billingAddress;
        }

        context.IsTaxAddressEntered = await IsTaxAddressCompleteAsync(context.TaxAddress);
        context.IsCheckoutDataComplete = context.IsTaxAddressEntered && billingAddress != null
            && (!context.RequiresShipping || context.ShippingMethodSelected || context.PickupPointSelected);

        return context;
    }

    /// <summary>
    /// Determine whether the given address is inside the configured target/exclusion zones
    /// </summary>
    /// <returns>A task that represents the asynchronous operation; the task result is false when the address is not taxable</returns>
    public async Task<bool> IsAddressAllowedAsync(Address address)
    {
        var allowCountries = ParseCodes(_stripeTaxSettings.AllowCountryCodes);
        var allowStates = ParseCodes(_stripeTaxSettings.AllowStateProvinceCodes);
        var denyStates = ParseCodes(_stripeTaxSettings.DenyStateProvinceCodes);

        //nothing configured, tax any address
        if (allowCountries.Count == 0 && allowStates.Count == 0 && denyStates.Count == 0)
            return true;

        //nowhere to calculate tax for a missing address
        if (address == null)
            return false;

        var country = await _countryService.GetCountryByAddressAsync(address);
        var countryCodes = new[] { country?.TwoLetterIsoCode, country?.ThreeLetterIsoCode }
            .Where(code => !string.IsNullOrEmpty(code)).Select(code => code.ToUpperInvariant()).ToList();

        if (allowCountries.Count > 0 && !countryCodes.Any(allowCountries.Contains))
            return false;

        var state = await _stateProvinceService.GetStateProvinceByAddressAsync(address);
        var stateCodes = new List<string>();

        if (!string.IsNullOrEmpty(state?.Abbreviation))
        {
            var abbreviation = state.Abbreviation.ToUpperInvariant();
            stateCodes.Add(abbreviation);
            stateCodes.AddRange(countryCodes.Select(code => $"{code}-{abbreviation}"));
        }

        if (allowStates.Count > 0 && !stateCodes.Any(allowStates.Contains))
            return false;

        if (denyStates.Count > 0 && stateCodes.Any(denyStates.Contains))
            return false;

        return true;
    }

    /// <summary>
    /// Prepare the checkout tax context for the given tax total request
    /// </summary>
    public async Task<TaxTotalContext> PrepareTaxTotalContextAsync(TaxTotalRequest taxTotalRequest)
    {
        return await GetTaxAddressContextAsync(taxTotalRequest.Customer, taxTotalRequest.StoreId, taxTotalRequest.ShoppingCart);
    }

    /// <summary>
    /// Gets estimated shopping cart tax rate
    /// </summary>
    /// <param name="taxRateRequest">Request</param>
    /// <param name="context">The checkout tax context (used to determine the payer address)</param>
    /// <returns>
    /// A task that represents the asynchronous operation
    /// The task result contains the rate, and error (if exists)
    /// </returns>
    public async Task<(decimal TaxRate, string ErrorMessage)> GetTaxRateAsync(TaxRateRequest taxRateRequest, TaxTotalContext context)
    {
        //the customer's address is missing or not allowed for tax, don't calculate anything
        if (context.TaxAddress == null || !await IsAddressAllowedAsync(context.TaxAddress))
            return (decimal.Zero, null);

        var address = context.TaxAddress;
        var byAddressOnly = _stripeTaxSettings.GetTaxRateByAddressOnly;
        var customer = taxRateRequest.Customer ?? await _workContext.GetCurrentCustomerAsync();

        var taxCategoryId = taxRateRequest.TaxCategoryId > 0 ? taxRateRequest.TaxCategoryId : taxRateRequest.Product?.TaxCategoryId ?? 0;
        if (!byAddressOnly && taxRateRequest.Product?.IsTaxExempt == true)
            return (decimal.Zero, null);

        var defaultTaxCode = _stripeTaxSettings.DefaultTaxCode;
        if (taxRateRequest.Product == null && taxCategoryId > 0)
        {
            if (taxCategoryId == _taxSettings.ShippingTaxClassId)
                defaultTaxCode = IsTaxCode(_stripeTaxSettings.ShippingTaxCode) ? _stripeTaxSettings.ShippingTaxCode : StripeTaxProDefaults.DefaultShippingTaxCode;
            else if (taxCategoryId == _taxSettings.PaymentMethodAdditionalFeeTaxClassId)
                defaultTaxCode = PaymentFeeFallbackTaxCode;
        }

        async Task<decimal?> getRateAsync()
        {
            var taxCode = byAddressOnly
                ? await GetTaxCodeAsync(0, _stripeTaxSettings.DefaultTaxCode)
                : await GetTaxCodeAsync(taxCategoryId, defaultTaxCode);

            var calculation = await CreateProbeCalculationAsync(address, context.AddressSource, byAddressOnly ? null : customer, taxCode,
                expandLineItems: false, requestType: TaxRequestType.AddressTaxRate);

            return GetTaxRatePercent(calculation);
        }

        //cache results per calculation key so that the cache can be cleared when the response changes
        var cacheKey = _staticCacheManager.PrepareKeyForDefaultCache(StripeTaxProDefaults.TaxRateCacheKey,
            byAddressOnly ? 0 : customer?.Id ?? 0, byAddressOnly ? 0 : taxCategoryId, 0,
            address.Address1, address.City, address.StateProvinceId ?? 0, address.CountryId ?? 0, address.ZipPostalCode);

        if (byAddressOnly && _stripeTaxSettings.TaxRateByAddressCacheTime > 0)
            cacheKey.CacheTime = _stripeTaxSettings.TaxRateByAddressCacheTime;

        var taxRate = await _staticCacheManager.GetAsync<decimal?>(cacheKey);
        if (taxRate.HasValue)
            return (taxRate.Value, null);

        var (rate, error) = await HandleFunctionAsync(getRateAsync, logErrors: false);
        taxRate = rate;

        if (!string.IsNullOrEmpty(error))
            return (decimal.Zero, error);

        await _staticCacheManager.SetAsync(cacheKey, taxRate);

        return (taxRate.GetValueOrDefault(), null);
    }

    /// <summary>
    /// Prepare the Stripe calculation options for the given tax total request
    /// </summary>
    /// <param name="taxTotalRequest">The tax total request</param>
    /// <param name="context">The checkout tax context; when not provided, it is resolved from the shopping cart and customer</param>
    /// <returns>
    /// A task that represents the asynchronous operation
    /// The task result contains the calculation options and the error (if exists)
    /// </returns>
    public async Task<(CalculationCreateOptions Options, string Error)> PrepareTaxTotalOptionsAsync(TaxTotalRequest taxTotalRequest,
        TaxTotalContext context = null)
    {
        return await HandleFunctionAsync(async () =>
        {
            var customer = taxTotalRequest.Customer;
            var storeId = taxTotalRequest.StoreId;
            var cart = taxTotalRequest.ShoppingCart ?? new List<ShoppingCartItem>();
            var inclusive = _taxSettings.PricesIncludeTax;

            //build an unsaved order that represents the shopping cart and other data for calculation
            var order = new Order { CustomerId = customer.Id };
            order.CheckoutAttributesXml = await _genericAttributeService.GetAttributeAsync<string>(customer, NopCustomerDefaults.CheckoutAttributes, storeId);

            var shippingOption = await _genericAttributeService.GetAttributeAsync<ShippingOption>(customer, NopCustomerDefaults.SelectedShippingOptionAttribute, storeId);
            order.ShippingMethod = shippingOption?.Name;

            var (shippingTotal, _, _) = await _orderTotalCalculationService.GetShoppingCartShippingTotalAsync(cart, inclusive);
            order.OrderShippingExclTax = shippingTotal ?? decimal.Zero;
            order.OrderShippingInclTax = shippingTotal ?? decimal.Zero;

            if (taxTotalRequest.UsePaymentMethodAdditionalFee)
            {
                order.PaymentMethodSystemName = await _genericAttributeService.GetAttributeAsync<string>(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, storeId);

                if (!string.IsNullOrEmpty(order.PaymentMethodSystemName))
                {
                    var paymentFee = await _paymentService.GetAdditionalHandlingFeeAsync(cart, order.PaymentMethodSystemName);
                    order.PaymentMethodAdditionalFeeExclTax = paymentFee;
                    order.PaymentMethodAdditionalFeeInclTax = paymentFee;
                }
            }

            //calculate order subtotal discount
            var discount = (await _orderTotalCalculationService.GetShoppingCartSubTotalAsync(cart, inclusive)).Item1;
            order.OrderSubTotalDiscountExclTax = discount;
            order.OrderSubTotalDiscountInclTax = discount;

            //order items
            var orderItems = new List<OrderItem>();
            await foreach (var cartItem in cart.ToAsyncEnumerable())
            {
                var taxedUnitPrice = (await _shoppingCartService.GetSubTotalAsync(cartItem, true)).Item1;
                orderItems.Add(new OrderItem
                {
                    AttributesXml = cartItem.AttributesXml,
                    ProductId = cartItem.ProductId,
                    Quantity = cartItem.Quantity,
                    PriceExclTax = taxedUnitPrice,
                    PriceInclTax = taxedUnitPrice
                });
            }

            context ??= await GetTaxAddressContextAsync(customer, storeId, taxTotalRequest.ShoppingCart);

            //estimated tax always uses the current shopping cart context
            return await PrepareCalculationOptionsAsync(customer, context.TaxAddress, context.AddressSource, order, orderItems, forEstimate: true);
        }, logErrors: true);
    }

    /// <summary>
    /// Create a Stripe calculation for the given options
    /// </summary>
    /// <returns>
    /// A task that represents the asynchronous operation
    /// The task result contains the tax total information and the error (if exists)
    /// </returns>
    public async Task<(StripeTaxTotal TaxTotal, string Error)> CreateTaxTotalCalculationAsync(CalculationCreateOptions options)
    {
        return await HandleFunctionAsync(async () =>
        {
            //don't send empty calculations
            if (IsEmpty(options))
                return new StripeTaxTotal();

            var calculation = await RequestAsync(TaxRequestType.CheckoutCalculation, StripeTaxProDefaults.CalculationsUrl, options,
                () => new CalculationService(Client).CreateAsync(options));

            return MapTaxTotal(calculation, options.Currency);
        }, logErrors: true);
    }

    /// <summary>
    /// Create a Stripe transaction (and parent calculation) for the given placed order
    /// </summary>
    /// <returns>
    /// A task that represents the asynchronous operation
    /// The task result contains the created Stripe transaction and the error (if exists)
    /// </returns>
    public async Task<(Transaction Transaction, string Error)> CreateOrderTaxTransactionAsync(Order order)
    {
        return await HandleFunctionAsync(async () =>
        {
            //avoid duplicates and respect the settings
            if (!_stripeTaxSettings.CreateTransactions)
                return null;

            if (!string.IsNullOrEmpty(await _genericAttributeService.GetAttributeAsync<string>(order, StripeTaxProDefaults.TransactionIdAttribute)))
                return null;

            var (address, addressSource) = await GetTaxAddressAsync(order);

            if (!await IsAddressAllowedAsync(address))
                return null;

            var customer = await _customerService.GetCustomerByIdAsync(order.CustomerId);
            var orderItems = await _orderService.GetOrderItemsAsync(order.Id);

            var options = await PrepareCalculationOptionsAsync(customer, address, addressSource, order, orderItems);

            //don't send empty calculations (transactions require at least one line item)
            if (IsEmpty(options))
                return null;

            var calculation = await RequestAsync(TaxRequestType.OrderCalculation, StripeTaxProDefaults.CalculationsUrl, options,
                () => new CalculationService(Client).CreateAsync(options));

            //persist the calculation ID before creating the transaction
            await _genericAttributeService.SaveAttributeAsync(order, StripeTaxProDefaults.CalculationIdAttribute, calculation.Id);

            var transactionOptions = new TransactionCreateFromCalculationOptions
            {
                Calculation = calculation.Id,
                Reference = CommonHelper.EnsureMaximumLength(order.CustomOrderNumber, 500),
                Metadata = new Dictionary<string, string>
                {
                    [StripeTaxProDefaults.MetadataOrderId] = order.Id.ToString(),
                    [StripeTaxProDefaults.MetadataOrderGuid] = order.OrderGuid.ToString(),
                    [StripeTaxProDefaults.MetadataStoreId] = order.StoreId.ToString(),
                    [StripeTaxProDefaults.MetadataCustomerId] = order.CustomerId.ToString()
                }
            };

            //use order GUID as idempotency key to prevent duplicated transactions if the submission fails
            var requestOptions = new RequestOptions { IdempotencyKey = $"order_tax_{order.OrderGuid}" };
            var transaction = await RequestAsync(TaxRequestType.OrderTransaction, StripeTaxProDefaults.TransactionsUrl, transactionOptions,
                () => new TransactionService(Client).CreateFromCalculationAsync(transactionOptions, requestOptions));

            await _genericAttributeService.SaveAttributeAsync(order, StripeTaxProDefaults.TransactionIdAttribute, transaction.Id);

            var totalTax = FromMinorUnits(calculation.TaxAmountExclusive + calculation.TaxAmountInclusive, options.Currency);
            await _orderService.InsertOrderNoteAsync(new OrderNote
            {
                OrderId = order.Id,
                Note = $"Tax was committed with Stripe transaction '{transaction.Id}' (total: {totalTax.ToString("N2", CultureInfo.InvariantCulture)} {options.Currency.ToUpperInvariant()}). Calculation: {calculation.Id}.",
                DisplayToCustomer = false,
                CreatedOnUtc = DateTime.UtcNow
            });

            return transaction;
        }, logErrors: true);
    }

    /// <summary>
    /// Create a reversal (refund, void or adjustment) for the given order transaction
    /// </summary>
    /// <param name="order">The order the transaction belongs to</param>
    /// <param name="amount">The amount to reverse (null to reverse the entire remaining balance)</param>
    /// <param name="reason">The reversal reason (<see cref="StripeTaxProDefaults"/> reason constants)</param>
    /// <returns>
    /// A task that represents the asynchronous operation
    /// The task result contains the created Stripe reversal transaction and the error (if exists)
    /// </returns>
    public async Task<(Transaction Reversal, string Error)> ReverseOrderTaxTransactionAsync(Order order, decimal? amount, string reason)
    {
        return await HandleFunctionAsync(async () =>
        {
            //skip orders that do not have a transaction to reverse
            var transactionId = await _genericAttributeService.GetAttributeAsync<string>(order, StripeTaxProDefaults.TransactionIdAttribute);
            if (string.IsNullOrEmpty(transactionId))
                return null;

            var currencyCode = await GetCurrencyCodeAsync();
            var reversedAmount = await _genericAttributeService.GetAttributeAsync<decimal>(order, StripeTaxProDefaults.ReversedAmountAttribute);
            var remainingAmount = order.OrderTotal - reversedAmount;

            //nothing left to reverse (skip orders that are already fully adjusted)
            if (remainingAmount <= decimal.Zero)
                return null;

            var amountToReverse = amount.HasValue ? Math.Min(amount.Value, remainingAmount) : remainingAmount;
            if (amountToReverse <= decimal.Zero)
                return null;

            var full = reversedAmount == decimal.Zero && amountToReverse >= order.OrderTotal;
            var options = new TransactionCreateReversalOptions
            {
                OriginalTransaction = transactionId,
                Mode = full ? "full" : "partial",
                FlatAmount = full ? null : -ToMinorUnits(amountToReverse, currencyCode),
                Reference = CommonHelper.EnsureMaximumLength($"{order.CustomOrderNumber}-{reason}-{DateTime.UtcNow:yyyyMMddHHmmssfff}", 500),
                Metadata = new Dictionary<string, string>
                {
                    [StripeTaxProDefaults.MetadataOrderId] = order.Id.ToString(),
                    [StripeTaxProDefaults.MetadataOrderGuid] = order.OrderGuid.ToString(),
                    ["reason"] = reason
                }
            };

            var requestType = reason switch
            {
                StripeTaxProDefaults.ReasonRefund => TaxRequestType.Refund,
                StripeTaxProDefaults.ReasonVoid => TaxRequestType.Void,
                StripeTaxProDefaults.ReasonOrderCancelled => TaxRequestType.OrderCancelled,
                StripeTaxProDefaults.ReasonOrderDeleted => TaxRequestType.OrderDeleted,
                _ => TaxRequestType.Unknown
            };

            var reversal = await RequestAsync(requestType, StripeTaxProDefaults.ReversalsUrl, options,
                () => new TransactionService(Client).CreateReversalAsync(options));

            //track the reversed amount so that further adjustments stay within the remaining balance
            await _genericAttributeService.SaveAttributeAsync(order, StripeTaxProDefaults.ReversedAmountAttribute, reversedAmount + amountToReverse);

            await _orderService.InsertOrderNoteAsync(new OrderNote
            {
                OrderId = order.Id,
                Note = $"Tax was reversed ({(full ? "full" : "partial")}) with Stripe reversal transaction '{reversal.Id}' (transaction: {transactionId}; reason: {reason}; amount: {amountToReverse.ToString("N2", CultureInfo.InvariantCulture)} {currencyCode}).",
                DisplayToCustomer = false,
                CreatedOnUtc = DateTime.UtcNow
            });

            return reversal;
        }, logErrors: true);
    }

    /// <summary>
    /// Create a tax calculation for the given address (used to test the configuration)
    /// </summary>
    /// <returns>
    /// A task that represents the asynchronous operation
    /// The task result contains the Stripe calculation and the error (if exists)
    /// </returns>
    public async Task<(Calculation Calculation, string Error)> CreateTestCalculationAsync(Address address)
    {
        return await HandleFunctionAsync(async () =>
        {
            var taxCode = await GetTaxCodeAsync(0, _stripeTaxSettings.DefaultTaxCode);

            return await CreateProbeCalculationAsync(address, StripeTaxProDefaults.ShippingAddressSource, customer: null, taxCode,
                expandLineItems: true, requestType: TaxRequestType.TestCalculation);
        }, logErrors: false);
    }

    #endregion

    #endregion

    #region Nested classes

    /// <summary>
    /// Represents a line of the tax calculation before it is mapped to Stripe options
    /// </summary>
    protected class TaxLine
    {
        public string Reference { get; set; }

        public long AmountMinor { get; set; }

        public int Quantity { get; set; }

        public string TaxCode { get; set; }

        public bool Discountable { get; set; }

        public Dictionary<string, string> Metadata { get; set; } = new Dictionary<string, string>();
    }

    #endregion
}
