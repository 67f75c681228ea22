// Stand-in for nopCommerce's domain entities and settings (Nop.Core.Domain.*): only the members
// that the plugin and the stand-in host use.
using LinqToDB.Mapping;
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Common
{
    public class Address : BaseEntity
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public int? CountryId { get; set; }
        public int? StateProvinceId { get; set; }
        public string County { get; set; }
        public string City { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string ZipPostalCode { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public class GenericAttribute : BaseEntity
    {
        public int EntityId { get; set; }
        public string KeyGroup { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
        public int StoreId { get; set; }
    }
}

namespace Nop.Core.Domain.Catalog
{
    public class Product : BaseEntity
    {
        public string Name { get; set; }
        public string Sku { get; set; }
        public decimal Price { get; set; }
        public int TaxCategoryId { get; set; }
        public bool IsTaxExempt { get; set; }
        public bool IsShipEnabled { get; set; }
    }
}

namespace Nop.Core.Domain.Customers
{
    public class Customer : BaseEntity
    {
        public string Email { get; set; }
        public int? BillingAddressId { get; set; }
        public int? ShippingAddressId { get; set; }
        public bool IsTaxExempt { get; set; }
        public int VatNumberStatusId { get; set; }
    }

    public class CustomerRole : BaseEntity
    {
        public string Name { get; set; }
        public string SystemName { get; set; }
        public bool TaxExempt { get; set; }
    }

    public class CustomerCustomerRoleMapping : BaseEntity
    {
        public int CustomerId { get; set; }
        public int CustomerRoleId { get; set; }
    }

    public enum VatNumberStatus
    {
        Unknown = 0,
        Empty = 10,
        Valid = 20,
        Invalid = 30
    }

    public static class NopCustomerDefaults
    {
        public static string AdministratorsRoleName => "Administrators";
        public static string CheckoutAttributes => "CheckoutAttributes";
        public static string SelectedPaymentMethodAttribute => "SelectedPaymentMethod";
        public static string SelectedShippingOptionAttribute => "SelectedShippingOption";
        public static string SelectedPickupPointAttribute => "SelectedPickupPoint";
        /// <summary>
        /// In this stub a subtotal discount is a customer generic attribute under this key, which
        /// StoreDataService reads and caps at the subtotal; nopCommerce works subtotal discounts
        /// out from its discount rules and coupon codes instead.
        /// </summary>
        public static string SubTotalDiscountAttribute => "SubTotalDiscount";
    }
}

namespace Nop.Core.Domain.Directory
{
    public class Country : BaseEntity
    {
        public string Name { get; set; }
        public string TwoLetterIsoCode { get; set; }
        public string ThreeLetterIsoCode { get; set; }
        public bool SubjectToVat { get; set; }
    }

    public class StateProvince : BaseEntity
    {
        public int CountryId { get; set; }
        public string Name { get; set; }
        public string Abbreviation { get; set; }
    }

    public class Currency : BaseEntity
    {
        public string Name { get; set; }
        public string CurrencyCode { get; set; }
    }

    public class CurrencySettings : ISettings
    {
        public int PrimaryStoreCurrencyId { get; set; }
    }
}

namespace Nop.Core.Domain.Orders
{
    public enum OrderStatus
    {
        Pending = 10,
        Processing = 20,
        Complete = 30,
        Cancelled = 40
    }

    public enum ShoppingCartType
    {
        ShoppingCart = 1,
        Wishlist = 2
    }

    public class Order : BaseEntity
    {
        public Guid OrderGuid { get; set; }
        public string CustomOrderNumber { get; set; }
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public int BillingAddressId { get; set; }
        public int? ShippingAddressId { get; set; }
        public int? PickupAddressId { get; set; }
        public bool PickupInStore { get; set; }
        public int OrderStatusId { get; set; }
        public string ShippingMethod { get; set; }
        public string PaymentMethodSystemName { get; set; }
        public string CheckoutAttributesXml { get; set; }
        public decimal OrderSubTotalDiscountExclTax { get; set; }
        public decimal OrderSubTotalDiscountInclTax { get; set; }
        public decimal OrderShippingExclTax { get; set; }
        public decimal OrderShippingInclTax { get; set; }
        public decimal PaymentMethodAdditionalFeeExclTax { get; set; }
        public decimal PaymentMethodAdditionalFeeInclTax { get; set; }
        public decimal OrderTax { get; set; }
        public decimal OrderTotal { get; set; }
        public decimal RefundedAmount { get; set; }
        public DateTime CreatedOnUtc { get; set; }

        [NotColumn]
        public OrderStatus OrderStatus
        {
            get => (OrderStatus)OrderStatusId;
            set => OrderStatusId = (int)value;
        }
    }

    public class OrderItem : BaseEntity
    {
        public int OrderId { get; set; }
        public int ProductId { get; set; }
        public int Quantity { get; set; }
        public decimal PriceExclTax { get; set; }
        public decimal PriceInclTax { get; set; }
        public string AttributesXml { get; set; }
    }

    public class OrderNote : BaseEntity
    {
        public int OrderId { get; set; }
        public string Note { get; set; }
        public bool DisplayToCustomer { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public class ShoppingCartItem : BaseEntity
    {
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public int ProductId { get; set; }
        public int Quantity { get; set; }
        public int ShoppingCartTypeId { get; set; }
        public string AttributesXml { get; set; }
    }

    public class CheckoutAttribute : BaseEntity
    {
        public string Name { get; set; }
        public int TaxCategoryId { get; set; }
        public bool IsTaxExempt { get; set; }
    }

    public class CheckoutAttributeValue : BaseEntity
    {
        public int AttributeId { get; set; }
        public string Name { get; set; }
        public decimal PriceAdjustment { get; set; }
    }

    public class OrderPlacedEvent(Order order)
    {
        public Order Order { get; } = order;
    }

    public class OrderRefundedEvent(Order order, decimal amount)
    {
        public Order Order { get; } = order;
        public decimal Amount { get; } = amount;
    }

    public class OrderVoidedEvent(Order order)
    {
        public Order Order { get; } = order;
    }

    public class OrderStatusChangedEvent(Order order, OrderStatus previousOrderStatus)
    {
        public Order Order { get; } = order;
        public OrderStatus PreviousOrderStatus { get; } = previousOrderStatus;
    }
}

namespace Nop.Core.Domain.Shipping
{
    public class ShippingOption
    {
        public string Name { get; set; }
        public decimal Rate { get; set; }
    }

    public class PickupPoint
    {
        public string Name { get; set; }
        public string Address { get; set; }
        public string City { get; set; }
        public string County { get; set; }
        public string StateAbbreviation { get; set; }
        public string CountryCode { get; set; }
        public string ZipPostalCode { get; set; }
    }

    public class ShippingSettings : ISettings
    {
        public int ShippingOriginAddressId { get; set; }
        public bool AllowPickupInStore { get; set; }
    }
}

namespace Nop.Core.Domain.Tax
{
    public class TaxCategory : BaseEntity
    {
        public string Name { get; set; }
        public int DisplayOrder { get; set; }
    }

    public class TaxSettings : ISettings
    {
        public string ActiveTaxProviderSystemName { get; set; }
        public bool PricesIncludeTax { get; set; }
        public int DefaultTaxAddressId { get; set; }
        public bool ShippingIsTaxable { get; set; }
        public int ShippingTaxClassId { get; set; }
        public bool PaymentMethodAdditionalFeeIsTaxable { get; set; }
        public int PaymentMethodAdditionalFeeTaxClassId { get; set; }
        public bool EuVatEnabled { get; set; }
        public bool EuVatAllowVatExemption { get; set; }
        public int EuVatShopCountryId { get; set; }
    }
}

namespace Nop.Core.Domain.Configuration
{
    public class Setting : BaseEntity
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public int StoreId { get; set; }
    }
}

namespace Nop.Core.Domain.Localization
{
    public class LocaleStringResource : BaseEntity
    {
        public int LanguageId { get; set; }
        public string ResourceName { get; set; }
        public string ResourceValue { get; set; }
    }
}

namespace Nop.Core.Domain.Logging
{
    public class Log : BaseEntity
    {
        /// <summary>
        /// A plain string in this stub; nopCommerce stores an int LogLevelId with a LogLevel enum
        /// property over it.
        /// </summary>
        public string LogLevel { get; set; }
        public string ShortMessage { get; set; }
        public string FullMessage { get; set; }
        public int? CustomerId { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }
}
