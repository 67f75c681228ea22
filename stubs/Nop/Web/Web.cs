// Stand-in for nopCommerce's Nop.Web.Framework and Nop.Web admin area: the models, controllers,
// attributes, validators, menu and startup contracts that the plugin uses.
using System.ComponentModel;
using FluentValidation;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Tax;
using Nop.Core.Infrastructure;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Tax;
using Nop.Web.Areas.Admin.Factories;
using Nop.Web.Areas.Admin.Models.Tax;
using Nop.Web.Framework.Models;

namespace Nop.Core.Infrastructure
{
    public interface INopStartup
    {
        void ConfigureServices(IServiceCollection services, IConfiguration configuration);
        void Configure(IApplicationBuilder application);
        int Order { get; }
    }
}

namespace Nop.Web.Framework.Mvc.Routing
{
    public interface IRouteProvider
    {
        void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder);
        int Priority { get; }
    }
}

namespace Nop.Web.Framework.Models
{
    public record BaseNopModel;

    public record BaseNopEntityModel : BaseNopModel
    {
        public int Id { get; set; }
    }

    /// <summary>
    /// The paging of a DataTables grid request
    /// </summary>
    public record BaseSearchModel : BaseNopModel
    {
        public int Page => Length > 0 ? Start / Length + 1 : 1;
        public int PageSize => Length;
        public int Draw { get; set; }
        public int Start { get; set; }
        public int Length { get; set; }

        public void SetGridPageSize(int pageSize = 15) => Length = pageSize;
    }

    public record BasePagedListModel<T> : BaseNopModel where T : BaseNopModel
    {
        public IEnumerable<T> Data { get; set; }
        public int Draw { get; set; }
        public int RecordsFiltered { get; set; }
        public int RecordsTotal { get; set; }
    }
}

namespace Nop.Web.Framework.Models.Extensions
{
    public static class PagedListExtensions
    {
        public static IPagedList<T> ToPagedList<T>(this IList<T> list, BaseSearchModel searchModel) =>
            new PagedList<T>(list, searchModel.Page - 1, searchModel.PageSize > 0 ? searchModel.PageSize : int.MaxValue);

        public static async Task<TListModel> PrepareToGridAsync<TListModel, TModel, TObject>(this TListModel listModel,
            BaseSearchModel searchModel, IPagedList<TObject> objectList, Func<IAsyncEnumerable<TModel>> dataFillFunction)
            where TListModel : BasePagedListModel<TModel> where TModel : BaseNopModel
        {
            listModel.Data = await dataFillFunction().ToListAsync();
            listModel.Draw = searchModel.Draw;
            listModel.RecordsTotal = listModel.RecordsFiltered = objectList.TotalCount;
            return listModel;
        }
    }
}

namespace Nop.Web.Framework.Mvc
{
    /// <summary>
    /// An empty JSON result, as grids expect after an edit
    /// </summary>
    public class NullJsonResult : JsonResult
    {
        public NullJsonResult() : base(null) { }
    }

    public static class ModelStateExtensions
    {
        public static object SerializeErrors(this ModelStateDictionary modelState) =>
            modelState.Where(entry => entry.Value.Errors.Any()).ToDictionary(entry => entry.Key, entry => entry.Value.Errors.Select(e => e.ErrorMessage).ToArray());
    }
}

namespace Nop.Web.Framework.Mvc.ModelBinding
{
    /// <summary>
    /// A display name read from the locale resources
    /// </summary>
    public class NopResourceDisplayNameAttribute(string resourceKey) : DisplayNameAttribute(resourceKey)
    {
        public string ResourceKey { get; } = resourceKey;

        public override string DisplayName => EngineContext.Current.Resolve<ILocalizationService>().GetResourceAsync(ResourceKey).Result;
    }

    /// <summary>
    /// Keeps a posted string as entered
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class NoTrimAttribute : Attribute;
}

namespace Nop.Web.Framework.Controllers
{
    /// <summary>
    /// Picks the action whose button name is in the posted form
    /// </summary>
    public class FormValueRequiredAttribute(params string[] submitButtonNames) : ActionMethodSelectorAttribute
    {
        public override bool IsValidForRequest(RouteContext routeContext, ActionDescriptor action)
        {
            var request = routeContext.HttpContext.Request;
            return request.HasFormContentType && submitButtonNames.Any(name => request.Form.Keys.Any(key => key.Equals(name, StringComparison.OrdinalIgnoreCase)));
        }
    }
}

namespace Nop.Web.Framework.Validators
{
    public abstract class BaseNopValidator<TModel> : AbstractValidator<TModel>;

    public static class ValidatorExtensions
    {
        public static IRuleBuilderOptions<T, TProperty> WithMessageAwait<T, TProperty>(this IRuleBuilderOptions<T, TProperty> rule, Task<string> message) =>
            rule.WithMessage(message.Result);
    }
}

namespace Nop.Web.Framework.Menu
{
    public class SiteMapNode
    {
        public string SystemName { get; set; }
        public string Title { get; set; }
        public string Url { get; set; }
        public bool Visible { get; set; }
        public string IconClass { get; set; }
        public RouteValueDictionary RouteValues { get; set; }
        public IList<SiteMapNode> ChildNodes { get; set; } = new List<SiteMapNode>();
    }

    public interface IAdminMenuPlugin : IPlugin
    {
        Task ManageSiteMapAsync(SiteMapNode rootNode);
    }
}

namespace Nop.Web.Areas.Admin.Models.Common
{
    public record AddressModel : BaseNopEntityModel
    {
        public int? CountryId { get; set; }
        public int? StateProvinceId { get; set; }
        public string City { get; set; }
        public string Address1 { get; set; }
        public string ZipPostalCode { get; set; }
        public IList<SelectListItem> AvailableCountries { get; set; } = new List<SelectListItem>();
        public IList<SelectListItem> AvailableStates { get; set; } = new List<SelectListItem>();
    }

    public enum SystemWarningLevel
    {
        Pass,
        Recommendation,
        CopyrightRemovalKey,
        Warning,
        Fail
    }

    public record SystemWarningModel : BaseNopModel
    {
        public SystemWarningLevel Level { get; set; }
        public string Text { get; set; }
        public bool DontEncode { get; set; }
    }

    public class SystemWarningCreatedEvent(IList<SystemWarningModel> systemWarnings)
    {
        public IList<SystemWarningModel> SystemWarnings { get; } = systemWarnings;
    }
}

namespace Nop.Web.Areas.Admin.Models.Tax
{
    public record TaxCategoryModel : BaseNopEntityModel
    {
        public string Name { get; set; }
        public int DisplayOrder { get; set; }
    }

    public record TaxCategorySearchModel : BaseSearchModel;

    public record TaxCategoryListModel : BasePagedListModel<TaxCategoryModel>;
}

namespace Nop.Web.Areas.Admin.Infrastructure.Mapper.Extensions
{
    public static class MappingExtensions
    {
        public static TaxCategory ToEntity(this TaxCategoryModel model, TaxCategory entity)
        {
            entity.Name = model.Name;
            entity.DisplayOrder = model.DisplayOrder;
            return entity;
        }
    }
}

namespace Nop.Web.Areas.Admin.Factories
{
    public interface IBaseAdminModelFactory
    {
        Task PrepareCountriesAsync(IList<SelectListItem> items, bool withSpecialDefaultItem = true, string defaultItemText = null);
        Task PrepareStatesAndProvincesAsync(IList<SelectListItem> items, int? countryId, bool withSpecialDefaultItem = true, string defaultItemText = null);
    }

    public interface ITaxModelFactory
    {
        Task<TaxCategoryListModel> PrepareTaxCategoryListModelAsync(TaxCategorySearchModel searchModel);
    }

    /// <summary>
    /// Country and state lists, and the host's tax category grid
    /// </summary>
    public class AdminModelFactory(Nop.Services.Directory.ICountryService countryService, Nop.Services.Directory.IStateProvinceService stateProvinceService,
        ITaxCategoryService taxCategoryService) : IBaseAdminModelFactory, ITaxModelFactory
    {
        /// <summary>
        /// The default item texts are fixed English strings in this stub, where nopCommerce reads
        /// them from locale resources.
        /// </summary>
        public async Task PrepareCountriesAsync(IList<SelectListItem> items, bool withSpecialDefaultItem = true, string defaultItemText = null)
        {
            if (withSpecialDefaultItem)
                items.Add(new SelectListItem(defaultItemText ?? "Select country", "0"));
            foreach (var country in await countryService.GetAllCountriesAsync())
                items.Add(new SelectListItem(country.Name, country.Id.ToString()));
        }

        public async Task PrepareStatesAndProvincesAsync(IList<SelectListItem> items, int? countryId, bool withSpecialDefaultItem = true, string defaultItemText = null)
        {
            if (withSpecialDefaultItem)
                items.Add(new SelectListItem(defaultItemText ?? "*", "0"));
            foreach (var state in countryId > 0 ? await stateProvinceService.GetStateProvincesByCountryIdAsync(countryId.Value) : [])
                items.Add(new SelectListItem(state.Name, state.Id.ToString()));
        }

        /// <summary>
        /// Returns every category in one page and ignores Start and Length, while nopCommerce pages
        /// the list through ToPagedList and PrepareToGridAsync.
        /// </summary>
        public async Task<TaxCategoryListModel> PrepareTaxCategoryListModelAsync(TaxCategorySearchModel searchModel)
        {
            var categories = await taxCategoryService.GetAllTaxCategoriesAsync();
            return new TaxCategoryListModel
            {
                Data = categories.Select(c => new TaxCategoryModel { Id = c.Id, Name = c.Name, DisplayOrder = c.DisplayOrder }).ToList(),
                Draw = searchModel.Draw,
                RecordsTotal = categories.Count,
                RecordsFiltered = categories.Count
            };
        }
    }
}

namespace Nop.Web.Areas.Admin.Controllers
{
    /// <summary>
    /// AccessDeniedView answers with a bare 403 status here, where nopCommerce redirects to its
    /// access denied page. AccessDeniedDataTablesJson also uses fixed English text here rather than
    /// a locale resource.
    /// </summary>
    [Area("Admin")]
    public abstract class BaseAdminController : Controller
    {
        protected virtual IActionResult AccessDeniedView() => StatusCode(403, "Access denied");

        protected virtual Task<IActionResult> AccessDeniedDataTablesJson() => Task.FromResult<IActionResult>(ErrorJson("Access denied"));

        protected virtual JsonResult ErrorJson(object errors) => Json(new { error = errors });
    }

    /// <summary>
    /// The host's tax category pages, which a tax plugin may override
    /// </summary>
    public class TaxController(IPermissionService permissionService, ISettingService settingService, ITaxCategoryService taxCategoryService,
        IGenericAttributeService genericAttributeService, IWorkContext workContext, ITaxModelFactory taxModelFactory,
        ITaxPluginManager taxPluginManager, TaxSettings taxSettings) : BaseAdminController
    {
        protected readonly IPermissionService _permissionService = permissionService;
        protected readonly ISettingService _settingService = settingService;
        protected readonly ITaxCategoryService _taxCategoryService = taxCategoryService;
        protected readonly IGenericAttributeService _genericAttributeService = genericAttributeService;
        protected readonly IWorkContext _workContext = workContext;
        protected readonly ITaxModelFactory _taxModelFactory = taxModelFactory;
        protected readonly ITaxPluginManager _taxPluginManager = taxPluginManager;
        protected readonly TaxSettings _taxSettings = taxSettings;

        /// <summary>
        /// Returns a plain HTML list rather than a view, and, like every action in this stub,
        /// checks no permission, unlike nopCommerce's TaxController.
        /// </summary>
        public virtual async Task<IActionResult> Categories()
        {
            var names = (await _taxCategoryService.GetAllTaxCategoriesAsync()).Select(c => $"<li>{System.Net.WebUtility.HtmlEncode(c.Name)}</li>");
            return Content($"<h1>Tax categories</h1><ul>{string.Concat(names)}</ul>", "text/html");
        }

        [HttpPost]
        public virtual async Task<IActionResult> Categories(TaxCategorySearchModel searchModel) =>
            Json(await _taxModelFactory.PrepareTaxCategoryListModelAsync(searchModel));

        [HttpPost]
        public virtual async Task<IActionResult> CategoryUpdate(TaxCategoryModel model)
        {
            // A missing category gives an error JSON here, where nopCommerce throws an
            // ArgumentException; the model state is not validated first either.
            var category = await _taxCategoryService.GetTaxCategoryByIdAsync(model.Id);
            if (category == null)
                return ErrorJson("Tax category cannot be loaded");
            category.Name = model.Name;
            category.DisplayOrder = model.DisplayOrder;
            await _taxCategoryService.UpdateTaxCategoryAsync(category);
            return new Nop.Web.Framework.Mvc.NullJsonResult();
        }

        [HttpPost]
        public virtual async Task<IActionResult> CategoryDelete(int id)
        {
            // An unknown id is silently ignored here, where nopCommerce throws an
            // ArgumentException.
            var category = await _taxCategoryService.GetTaxCategoryByIdAsync(id);
            if (category != null)
                await _taxCategoryService.DeleteTaxCategoryAsync(category);
            return new Nop.Web.Framework.Mvc.NullJsonResult();
        }
    }
}
