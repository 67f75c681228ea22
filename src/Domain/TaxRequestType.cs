namespace MelveVo.Plugin.Tax.StripeTax.Domain;

/// <summary>
/// Represents the kind of a Stripe request (categorizes the log entries; 0 stands for all in the log filter)
/// </summary>
public enum TaxRequestType
{
    Unknown = 0,
    CartTax = 1,
    AddressTaxRate = 2,
    CheckoutCalculation = 3,
    OrderCalculation = 4,
    OrderTransaction = 5,
    Refund = 6,
    Void = 7,
    OrderCancelled = 8,
    OrderDeleted = 9,
    TestCalculation = 10,
    ConnectionTest = 11
}
