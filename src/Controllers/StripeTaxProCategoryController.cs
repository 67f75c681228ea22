/*
 * Replaces the admin tax-category grid and its add, update and delete actions with versions that
 * also store a per-category tax code from the StripeTax plugin. Each action first checks the
 * ManageTaxSettings permission, then hands off to the base TaxController when the plugin is not
 * the active tax provider. Codes are validated against the list from StripeTaxManager and kept as
 * a generic attribute on the TaxCategory. After a code is saved or a category is deleted, the
 * manager's caches are cleared. The grid resolves each category's code case-insensitively to show
 * its name and description.
 */
using MelveVo.Plugin.Tax.StripeTax.Domain;
using MelveVo.Plugin.Tax.StripeTax.Models.Tax;
using MelveVo.Plugin.Tax.StripeTax.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Domain.Tax;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Security;
using Nop.Services.Tax;
using Nop.Web.Areas.Admin.Factories;
using Nop.Web.Areas.Admin.Infrastructure.Mapper.Extensions;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Models.Extensions;
using Nop.Web.Framework.Mvc;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Tax.StripeTax.Controllers;

public class StripeTaxProCategoryController : TaxController
{
    #region Fields

    protected readonly StripeTaxManager _stripeTaxManager;
    protected readonly ILocalizationService _localizationService;

    #endregion

    #region Ctor

    public StripeTaxProCategoryController(
        StripeTaxManager stripeTaxManager,
        IGenericAttributeService genericAttributeService,
        ILocalizationService localizationService,
        IPermissionService permissionService,
        ISettingService settingService,
        ITaxCategoryService taxCategoryService,
        ITaxModelFactory taxModelFactory,
        ITaxPluginManager taxPluginManager,
        IWorkContext workContext,
        TaxSettings taxSettings)
        : base(
            permissionService,
            settingService,
            taxCategoryService,
            genericAttributeService,
            workContext,
            taxModelFactory,
            taxPluginManager,
            taxSettings)
    {
        _stripeTaxManager = stripeTaxManager;
        _localizationService = localizationService;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Returns null when the code is acceptable and otherwise a localized error formatted with the
    /// code. A blank code means "no code" and passes. The format check runs first. Membership is
    /// enforced only when the list has entries, so a null or empty list accepts any well-formed
    /// code. Input is trimmed and compared case-insensitively, so a code with extra spaces or
    /// different casing still matches an Id.
    /// </summary>
    protected async Task<string?> ValidateTaxCodeAsync(string? taxCode, IList<StripeTaxCodeInfo>? taxCodes)
    {
        if (string.IsNullOrWhiteSpace(taxCode))
            return null;

        if (!StripeTaxManager.IsTaxCode(taxCode))
            return string.Format(await _localizationService.GetResourceAsync("MelveVo.Plugin.Tax.StripeTax.TaxCategories.TaxCode.Format.Error"), taxCode);
        if (taxCodes?.Any() == true && !taxCodes.Any(code => string.Equals(code.Id, taxCode.Trim(), StringComparison.OrdinalIgnoreCase)))
            return string.Format(await _localizationService.GetResourceAsync("MelveVo.Plugin.Tax.StripeTax.TaxCategories.TaxCode.Available.Error"), taxCode);

        return null;
    }

    /// <summary>
    /// Blank input is stored as null and other input is trimmed. The manager's caches are then
    /// cleared, as they are after a delete.
    /// </summary>
    protected async Task SaveTaxCodeAsync(TaxCategory taxCategory, string? taxCode)
    {
        await _genericAttributeService.SaveAttributeAsync(taxCategory,
            StripeTaxProDefaults.TaxCodeAttribute,
            string.IsNullOrWhiteSpace(taxCode) ? null : taxCode.Trim());
        await _stripeTaxManager.ClearCachesAsync(false);
    }

    #endregion

    #region Methods

    /// <summary>
    /// Builds the search model for the GET page from the manager's code list.
    /// </summary>
    public override async Task<IActionResult> Categories()
    {
        if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageTaxSettings))
            return AccessDeniedView();

        if (!await _taxPluginManager.IsPluginActiveAsync(StripeTaxProDefaults.SystemName))
        {
            RouteData.Values["pluginId"] = "Tax.Avalara";
            return await base.Categories();
        }

        var model = new TaxCategorySearchModel();
        //prepare available tax codes
        var taxCodes = await _stripeTaxManager.GetTaxCodesAsync();
        // The empty-valued "Common.Select" entry is added only when codes exist, so with no codes
        // the drop-down list stays empty.
        if (taxCodes?.Any() == true)
        {
            var defaultItemText = await _localizationService.GetResourceAsync("Common.Select");
            model.AvailableTaxCodes.Add(new SelectListItem { Text = defaultItemText, Value = string.Empty });
            foreach (var taxCode in taxCodes)
            {
                //product tax code
                model.AvailableTaxCodes.Add(new SelectListItem
                {
                    Text = $"{taxCode.Name} ({taxCode.Id})",
                    Value = taxCode.Id
                });
            }
        }

        //prepare page parameters
        model.SetGridPageSize();

        return View(StripeTaxProDefaults.TaxCategoriesView, model);
    }

    [HttpPost]
    public override async Task<IActionResult> Categories(Nop.Web.Areas.Admin.Models.Tax.TaxCategorySearchModel searchModel)
    {
        if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageTaxSettings))
            return await AccessDeniedDataTablesJson();

        // Delegates the grid data to the base controller when the plugin is inactive, matching the
        // GET action.
        if (!await _taxPluginManager.IsPluginActiveAsync(StripeTaxProDefaults.SystemName))
            return await base.Categories(searchModel);

        //get tax categories
        var taxCategories = (await _taxCategoryService.GetAllTaxCategoriesAsync()).ToPagedList(searchModel);
        // A null code list is treated as empty. The keys ignore case to match
        // ValidateTaxCodeAsync. Duplicate Ids, including ones differing only in case, would make
        // ToDictionary throw.
        var taxCodes = ((await _stripeTaxManager.GetTaxCodesAsync()) ?? [])
            .ToDictionary(taxCode => taxCode.Id, taxCode => taxCode, StringComparer.OrdinalIgnoreCase);
        //prepare grid model
        var model = await new TaxCategoryListModel().PrepareToGridAsync(searchModel, taxCategories, () =>
        {
            return taxCategories.SelectAwait(async taxCategory =>
            {
                var taxCategoryModel = new TaxCategoryModel { Id = taxCategory.Id, Name = taxCategory.Name, DisplayOrder = taxCategory.DisplayOrder };
                var assignedCode = await _genericAttributeService.GetAttributeAsync<string>(taxCategory, StripeTaxProDefaults.TaxCodeAttribute);

                // The raw stored value, or an empty string, goes back to the grid for editing,
                // whatever the lookup below finds.
                taxCategoryModel.StripeTaxCode = assignedCode ?? string.Empty;
                //if there are no associated tax code, we specify in the name they still set as tax code
                var taxCode = StripeTaxManager.IsTaxCode(assignedCode)
                    ? assignedCode!.Trim()
                    : StripeTaxManager.IsTaxCode(taxCategory.Name) ? taxCategory.Name.Trim() : null;
                // Codes that are missing or not in the manager's list get empty name and
                // description.
                if (taxCode != null && taxCodes.TryGetValue(taxCode, out var taxCodeInfo))
                {
                    taxCategoryModel.TaxCodeName = taxCodeInfo.Name;
                    taxCategoryModel.TaxCodeDescription = taxCodeInfo.Description;
                }
                else
                {
                    taxCategoryModel.TaxCodeName = string.Empty;
                    taxCategoryModel.TaxCodeDescription = string.Empty;
                }

                return taxCategoryModel;
            });
        });

        return Json(model);
    }

    [HttpPost]
    public async Task<IActionResult> TaxCategoryUpdate(TaxCategoryModel model)
    {
        if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageTaxSettings))
            return AccessDeniedView();

        if (!await _taxPluginManager.IsPluginActiveAsync(StripeTaxProDefaults.SystemName))
            return await base.CategoryUpdate(model);

        // Validation runs before the category is loaded. A bad model or bad code returns an error
        // without changing anything.
        if (!ModelState.IsValid)
            return ErrorJson(ModelState.SerializeErrors());

        var taxCode = model.StripeTaxCode;
        var errorMessage = await ValidateTaxCodeAsync(taxCode, await _stripeTaxManager.GetTaxCodesAsync());
        if (!string.IsNullOrEmpty(errorMessage))
            return ErrorJson(errorMessage);

        //try to get attribute with the specified identifier
        var taxCategory = await _taxCategoryService.GetTaxCategoryByIdAsync(model.Id);
        if (taxCategory == null)
            return ErrorJson("Tax category cannot be loaded");

        //fill entity from model
        taxCategory = model.ToEntity(taxCategory);
        await _taxCategoryService.UpdateTaxCategoryAsync(taxCategory);
        await SaveTaxCodeAsync(taxCategory, model.StripeTaxCode);

        return new NullJsonResult();
    }

    [HttpPost]
    public async Task<IActionResult> TaxCategoryAdd(TaxCategoryModel model)
    {
        if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageTaxSettings))
            return AccessDeniedView();

        // When the plugin is inactive, the action returns an empty result without inserting
        // anything.
        if (!await _taxPluginManager.IsPluginActiveAsync(StripeTaxProDefaults.SystemName))
            return new NullJsonResult();

        if (!ModelState.IsValid)
            return ErrorJson(ModelState.SerializeErrors());

        var taxCode = model.StripeTaxCode;
        var errorMessage = await ValidateTaxCodeAsync(taxCode, await _stripeTaxManager.GetTaxCodesAsync());
        if (!string.IsNullOrEmpty(errorMessage))
            return ErrorJson(errorMessage);

        // The category is inserted before the attribute is saved, so the new entity has its Id
        // when the attribute is attached to it.
        var taxCategory = new TaxCategory();
        //fill entity from model
        taxCategory = model.ToEntity(taxCategory);
        await _taxCategoryService.InsertTaxCategoryAsync(taxCategory);
        await SaveTaxCodeAsync(taxCategory, model.StripeTaxCode);

        return Json(new { Result = true });
    }

    [HttpPost]
    public override async Task<IActionResult> CategoryDelete(int id)
    {
        if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageTaxSettings))
            return AccessDeniedView();

        if (!await _taxPluginManager.IsPluginActiveAsync(StripeTaxProDefaults.SystemName))
            return await base.CategoryDelete(id);

        //ensure that the specified tax category can be loaded
        var taxCategory = await _taxCategoryService.GetTaxCategoryByIdAsync(id)
            ?? throw new ArgumentException("Tax category cannot be loaded");

        // Saving null for the code attribute before deleting the category removes the stored code
        // along with the category.
        await _genericAttributeService.SaveAttributeAsync<string>(taxCategory,
            StripeTaxProDefaults.TaxCodeAttribute, null);

        await _taxCategoryService.DeleteTaxCategoryAsync(taxCategory);
        await _stripeTaxManager.ClearCachesAsync(false);

        return new NullJsonResult();
    }

    #endregion
}
