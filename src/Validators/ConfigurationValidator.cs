/*
 * Validates the Stripe Tax configuration form: the secret key, the three tax codes and the two
 * cache times, with each rule carrying a localized message resolved when the validator is built.
 * Blank key and tax code fields pass their rules, so only filled-in values are checked.
 */
using FluentValidation;
using Nop.Services.Localization;
using Nop.Web.Framework.Validators;
using MelveVo.Plugin.Tax.StripeTax.Models.Configuration;
using MelveVo.Plugin.Tax.StripeTax.Services;

namespace MelveVo.Plugin.Tax.StripeTax.Validators
{
    public class ConfigurationValidator : BaseNopValidator<ConfigurationModel>
    {
        public ConfigurationValidator(ILocalizationService localizationService)
        {
            // A key is accepted when it is blank or when, after trimming, it begins
            // case-insensitively with the test prefix constant or with "sk_live", so leading
            // spaces do not make it fail.
            RuleFor(x => x.SecretKey)
                .Must(key => string.IsNullOrWhiteSpace(key) || (
                    key.Trim().StartsWith(StripeTaxProDefaults.SecretTestPrefix, StringComparison.OrdinalIgnoreCase) ||
                    key.Trim().StartsWith("sk_live", StringComparison.OrdinalIgnoreCase)))
                .WithMessageAwait(localizationService.GetResourceAsync("Plugins.Tax.StripeTax.Fields.SecretKey.Validation"));

            // StripeTaxManager.IsTaxCode decides what a valid code is, and the same rule and
            // message repeat for the shipping and payment fee codes.
            RuleFor(x => x.DefaultTaxCode)
                .Must(taxCode => string.IsNullOrWhiteSpace(taxCode) || StripeTaxManager.IsTaxCode(taxCode))
                .WithMessageAwait(localizationService.GetResourceAsync("Plugins.Tax.StripeTax.Fields.InvalidTaxCode"));

            RuleFor(x => x.ShippingTaxCode)
                .Must(taxCode => string.IsNullOrWhiteSpace(taxCode) || StripeTaxManager.IsTaxCode(taxCode))
                .WithMessageAwait(localizationService.GetResourceAsync("Plugins.Tax.StripeTax.Fields.InvalidTaxCode"));

            RuleFor(x => x.PaymentFeeTaxCode)
                .Must(taxCode => string.IsNullOrWhiteSpace(taxCode) || StripeTaxManager.IsTaxCode(taxCode))
                .WithMessageAwait(localizationService.GetResourceAsync("Plugins.Tax.StripeTax.Fields.InvalidTaxCode"));

            // Zero passes, so both cache times accept 0 and reject only negatives, and no upper
            // bound is set.
            RuleFor(x => x.TaxTotalCacheTime)
                .GreaterThanOrEqualTo(0)
                .WithMessageAwait(localizationService.GetResourceAsync("Plugins.Tax.StripeTax.Fields.TaxTotalCacheTime.Validation"));

            RuleFor(x => x.TaxRateByAddressCacheTime)
                .GreaterThanOrEqualTo(0)
                .WithMessageAwait(localizationService.GetResourceAsync("Plugins.Tax.StripeTax.Fields.TaxRateByAddressCacheTime.Validation"));
        }
    }
}
