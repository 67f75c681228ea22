using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework.Mvc.Routing;

namespace MelveVo.Plugin.Tax.StripeTax.Infrastructure;

/// <summary>
/// Represents plugin route provider
/// </summary>
public class RouteProvider : IRouteProvider
{
    /// <summary>
    /// Register routes
    /// </summary>
    /// <param name="endpointRouteBuilder">Route builder</param>
    public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
    {
        endpointRouteBuilder.MapControllerRoute(StripeTaxProDefaults.ConfigurationRouteName, "Admin/StripeTax/Configure",
            new { controller = "StripeTaxPro", action = "Configure", area = "Admin" });

        endpointRouteBuilder.MapControllerRoute(StripeTaxProDefaults.TaxCategoriesRouteName, "Admin/Tax/Categories",
            new { controller = "StripeTaxProCategory", action = "Categories", area = "Admin" });
    }

    /// <summary>
    /// Gets a priority of route provider
    /// </summary>
    public int Priority => 1;
}
