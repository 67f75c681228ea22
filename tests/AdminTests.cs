/*
 * Drives the plugin's admin pages over HTTP against a store built by StoreFactory. The tests post
 * forms and read back the HTML or JSON that each action returns, and some check stored settings,
 * the cache or generic attributes directly through factory.RunAsync. AdminTests and CategoryTests
 * each share one StoreFactory across their tests through IClassFixture. A test there that changes
 * a setting or the primary tax provider puts the value back, while category edits stay for the
 * rest of the class. LogFileTests builds and disposes a store inside each test, so each starts
 * from a store of its own. PostFormAsync is public and static so LogFileTests can reuse it.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Tax.StripeTax;
using MelveVo.Plugin.Tax.StripeTax.Domain;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Caching;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Tax;

namespace StripeTax.Tests;

/// <summary>
/// The configuration page (jobs 1-9), over HTTP as an administrator uses it
/// </summary>
public class AdminTests(StoreFactory factory) : IClassFixture<StoreFactory>
{
    /// <summary>
    /// Besides being the page under test, this is where ExtendTrial and GetLogFile redirect, which
    /// both test classes compare against the Location header.
    /// </summary>
    public const string Configure = "/Admin/StripeTax/Configure";

    /// <summary>
    /// Posts the configuration form with the given button and fields
    /// </summary>
    public static async Task<string> PostFormAsync(HttpClient client, string button, params (string, string)[] fields)
    {
        //the example's settings, as the page shows them
        var form = new Dictionary<string, string>
        {
            [button] = string.Empty, ["SecretKey"] = "sk_test_example", ["EnableLogging"] = "true", ["CreateTransactions"] = "true", ["TaxOriginAddressTypeId"] = "2",
            ["DefaultTaxCode"] = "txcd_99999999", ["ShippingTaxCode"] = "txcd_92010001", ["GetTaxRateByAddressOnly"] = "true", ["TaxRateByAddressCacheTime"] = "480",
            ["GetTaxTotalAfterShippingMethodOnly"] = "true", ["TaxTotalCacheTime"] = "60"
        };
        // Each given field replaces the default of the same name through the indexer, so
        // ("SecretKey", "pk_test_1") posts pk_test_1 instead of sk_test_example. The button key
        // goes with an empty value because FormValueRequiredAttribute selects the action by the
        // key's name alone.
        foreach (var (name, value) in fields)
            form[name] = value;
        // Returns the body whatever the status code, and the default client follows redirects, so
        // a redirect yields the page it lands on.
        return await (await client.PostAsync(Configure, new FormUrlEncodedContent(form))).Content.ReadAsStringAsync();
    }

    [Fact]
    public async Task Open_ShowsSettingsLicenceAndTaxCodes()
    {
        // A plain GET of the page must show the licence state, the store URL, the Stripe API
        // version, the selected default tax code and the log grid's URL.
        var page = await factory.CreateClient().GetStringAsync(Configure);
        Assert.Contains("TrialExpired", page);
        Assert.Contains("http://localhost/", page);
        Assert.Contains(Stripe.StripeConfiguration.ApiVersion, page);
        Assert.Contains("<option selected=\"selected\" value=\"txcd_99999999\">", page);
        Assert.Contains("/Admin/StripeTaxPro/LogList", page);
        Assert.Contains(StoreTests.LicenceMessage, page);
    }

    [Fact]
    public async Task Save_ValidatesNormalizesAndClearsTheCaches()
    {
        var client = factory.CreateClient();
        // Posts a publishable-style key and a negative cache time; only the secret key's message
        // is asserted.
        var invalid = await PostFormAsync(client, "save", ("SecretKey", "pk_test_1"), ("TaxTotalCacheTime", "-1"));
        Assert.Contains("The secret key", invalid);

        // The probe entry sits under the plugin's system name and is set before the save, so
        // finding it null afterwards shows that saving cleared the plugin's cache.
        var cacheKey = new CacheKey($"{StripeTaxProDefaults.SystemName}.TaxRateCacheKey.probe");
        await factory.RunAsync(services => services.GetRequiredService<IStaticCacheManager>().SetAsync(cacheKey, 1m));
        // "us; ca,us" must be stored as "US,CA": upper-cased, split on ';' and ',', trimmed, with
        // the duplicate US dropped and first-seen order kept.
        await PostFormAsync(client, "save", ("SecretKey", "sk_test_other"), ("AllowCountryCodes", "us; ca,us"));
        var (settings, cached) = await factory.RunAsync(async services => (await services.GetRequiredService<ISettingService>().LoadSettingAsync<StripeTaxProSettings>(),
            await services.GetRequiredService<IStaticCacheManager>().GetAsync<decimal?>(cacheKey)));
        Assert.Equal("sk_test_other", settings.SecretKey);
        Assert.Equal("US,CA", settings.AllowCountryCodes);
        Assert.Null(cached);
        // Saves the example defaults again, because the fixture is shared and the other tests of
        // this class expect sk_test_example.
        await PostFormAsync(client, "save");
    }

    [Fact]
    public async Task CheckConnection_ReportsTheAccountOrStripesError()
    {
        var page = await PostFormAsync(factory.CreateClient(), "check-connection");
        Assert.Contains("test mode", page);
        Assert.Contains("Seattle, WA, US", page);

        // A restricted-style key makes Stripe refuse the call. The key is restored before the
        // assertion, so a failing assertion still leaves the shared store usable.
        await factory.SetSettingsAsync(settings => settings.SecretKey = "rk_test_1");
        var failed = await PostFormAsync(factory.CreateClient(), "check-connection");
        await factory.SetSettingsAsync(settings => settings.SecretKey = "sk_test_example");
        Assert.Contains("Invalid API Key provided", failed);
    }

    [Fact]
    public async Task TestTax_ShowsTheCalculationOrTheError()
    {
        // Country and state ids 1 with a Seattle ZIP must yield a calculation id, an effective
        // rate of 10.25% and a Washington state line in the breakdown.
        var seattle = await PostFormAsync(factory.CreateClient(), "test-tax",
            ("TestAddress.CountryId", "1"), ("TestAddress.StateProvinceId", "1"), ("TestAddress.City", "Seattle"), ("TestAddress.ZipPostalCode", "98101"));
        Assert.Matches("Tax calculation: taxcalc_", seattle);
        Assert.Contains("Effective tax rate: 10.25%", seattle);
        Assert.Contains("Washington [state]", seattle);

        // The Toronto address has no postal code, so the page must show an error that mentions
        // one.
        var toronto = await PostFormAsync(factory.CreateClient(), "test-tax", ("TestAddress.CountryId", "2"), ("TestAddress.City", "Toronto"));
        Assert.Contains("postal code", toronto);
    }

    [Fact]
    public async Task ChangeOriginAddressType_AnswersTheWarning()
    {
        // Type 0 must answer with a warning about the shipping origin, and an unknown type such as
        // 9 with a null result.
        var answer = await factory.CreateClient().GetFromJsonAsync<JsonElement>("/Admin/StripeTaxPro/ChangeOriginAddressType?typeId=0");
        Assert.Contains("shipping origin", answer.GetProperty("result").GetString(), StringComparison.OrdinalIgnoreCase);
        var none = await factory.CreateClient().GetFromJsonAsync<JsonElement>("/Admin/StripeTaxPro/ChangeOriginAddressType?typeId=9");
        Assert.Equal(JsonValueKind.Null, none.GetProperty("result").ValueKind);
    }

    [Fact]
    public async Task ExtendTrial_ShowsTheRefusalAndReturnsToThePage()
    {
        // Redirects are not followed here so that the Location header can be read.
        var client = factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        var response = await client.GetAsync("/Admin/StripeTaxPro/ExtendTrial");
        Assert.Equal(Configure, response.Headers.Location?.OriginalString);

        var page = await client.GetStringAsync(Configure);
        // The refusal text must appear exactly twice on the page that follows.
        Assert.Equal(2, Regex.Matches(page, "The licence server refused the request: no licence").Count);
    }

    [Fact]
    public async Task LogGrid_FiltersByRequestTypeAndDates()
    {
        // Runs a connection check first, so at least one ConnectionTest row is logged before the
        // grid is queried.
        await PostFormAsync(factory.CreateClient(), "check-connection");
        // Length 1 asks for one row per page, while recordsTotal still counts every match.
        // RequestTypeId 0 matches all types, and an empty CreatedFrom sets no lower date bound.
        async Task<JsonElement> listAsync(int requestTypeId, string from = "") =>
            await (await factory.CreateClient().PostAsync("/Admin/StripeTaxPro/LogList", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["RequestTypeId"] = requestTypeId.ToString(), ["CreatedFrom"] = from, ["Start"] = "0", ["Length"] = "1", ["Draw"] = "1"
            }))).Content.ReadFromJsonAsync<JsonElement>();

        var row = (await listAsync((int)TaxRequestType.ConnectionTest)).GetProperty("data")[0];
        Assert.Equal("Connection test", row.GetProperty("requestType").GetString());
        Assert.Equal(200, row.GetProperty("statusCode").GetInt32());
        // The logged email is that of the customer the test client runs as.
        Assert.Equal("admin@example.com", row.GetProperty("customerEmail").GetString());
        Assert.True((await listAsync(0)).GetProperty("recordsTotal").GetInt32() >= 1);
        // No OrderDeleted request is made in this class, so the filter must return nothing.
        Assert.Equal(0, (await listAsync((int)TaxRequestType.OrderDeleted)).GetProperty("recordsTotal").GetInt32());
        // A start date two days in the future excludes every row written now.
        Assert.Equal(0, (await listAsync(0, DateTime.UtcNow.AddDays(2).ToString("yyyy-MM-dd"))).GetProperty("recordsTotal").GetInt32());
    }
}

/// <summary>
/// The debug log file (jobs 6 and 7), each on a store of its own
/// </summary>
public class LogFileTests
{
    [Fact]
    public async Task Download_ReturnsTheFileOrTheConfigurationPage()
    {
        // A store of its own, disposed at the end, so this test's debug log does not mix with the
        // shared fixtures'.
        using var store = new StoreFactory();
        var client = store.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        // With debug info off, asking for the log file redirects back to the configuration page.
        Assert.Equal(AdminTests.Configure, (await client.GetAsync("/Admin/StripeTaxPro/GetLogFile")).Headers.Location?.OriginalString);

        // Debug info is turned on both in the stored settings and in the posted form.
        await store.SetSettingsAsync(settings => settings.showDebugInfo = true);
        await AdminTests.PostFormAsync(client, "check-connection", ("showDebugInfo", "true"));
        var file = await client.GetAsync("/Admin/StripeTaxPro/GetLogFile");
        // The download must carry this file name and a line of the form "request type > Status
        // Code".
        Assert.Equal("MelveVo.StripeTaxPro.log", file.Content.Headers.ContentDisposition?.FileName);
        Assert.Contains("ConnectionTest > Status Code 200", await file.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Clear_EmptiesTheFile()
    {
        using var store = new StoreFactory();
        await store.SetSettingsAsync(settings => settings.showDebugInfo = true);
        var client = store.CreateClient();
        await AdminTests.PostFormAsync(client, "check-connection", ("showDebugInfo", "true"));
        await client.GetAsync("/Admin/StripeTaxPro/ClearLogFile");
        // An empty body proves the file was cleared and still served, since a redirect would have
        // returned the configuration page instead.
        Assert.Empty(await client.GetByteArrayAsync("/Admin/StripeTaxPro/GetLogFile"));
    }
}

/// <summary>
/// The tax categories page (jobs 10-14)
/// </summary>
public class CategoryTests(StoreFactory factory) : IClassFixture<StoreFactory>
{
    /// <summary>
    /// Posts the fields as a form and parses the answer as JSON; ToDictionary throws on a field
    /// name given twice.
    /// </summary>
    protected async Task<JsonElement> PostAsync(string url, params (string, string)[] fields) =>
        await (await factory.CreateClient().PostAsync(url, new FormUrlEncodedContent(fields.ToDictionary(f => f.Item1, f => f.Item2)))).Content.ReadFromJsonAsync<JsonElement>();

    /// <summary>
    /// Asks for up to 50 rows from the first, enough to hold every category these tests create.
    /// </summary>
    protected async Task<JsonElement[]> GridAsync() =>
        (await PostAsync("/Admin/Tax/Categories", ("Start", "0"), ("Length", "50"))).GetProperty("data").EnumerateArray().ToArray();

    /// <summary>
    /// A new TaxCategory that carries only the id stands for the stored one in the lookup of its
    /// tax code attribute.
    /// </summary>
    protected Task<string> AttributeAsync(int categoryId) => factory.RunAsync(async services => await services.GetRequiredService<IGenericAttributeService>()
        .GetAttributeAsync<string>(new Nop.Core.Domain.Tax.TaxCategory { Id = categoryId }, StripeTaxProDefaults.TaxCodeAttribute));

    [Fact]
    public async Task Open_WithTheTaxCodesOrTheHostsPage()
    {
        // While the plugin is the primary provider, the categories page offers Stripe tax codes as
        // options.
        Assert.Contains("value=\"txcd_35010000\"", await factory.CreateClient().GetStringAsync("/Admin/Tax/Categories"));

        // With another provider made primary, the host's own page is served. The plugin is
        // restored before the assertion so that the other tests keep its page.
        await factory.CreateClient().PostAsync("/Admin/Tax/MarkAsPrimaryProvider?systemName=Tax.FixedRate", null);
        var hostPage = await factory.CreateClient().GetStringAsync("/Admin/Tax/Categories");
        await factory.CreateClient().PostAsync($"/Admin/Tax/MarkAsPrimaryProvider?systemName={StripeTaxProDefaults.SystemName}", null);
        Assert.StartsWith("<h1>Tax categories</h1>", hostPage);
    }

    [Fact]
    public async Task Grid_ShowsEachCategorysCodeWithItsName()
    {
        // The row is found by a category named with a code, and it must show that code's name and
        // a non-empty description.
        var software = (await GridAsync()).Single(row => row.GetProperty("name").GetString() == "txcd_10103000");
        Assert.Equal("SaaS - personal use", software.GetProperty("taxCodeName").GetString());
        Assert.NotEmpty(software.GetProperty("taxCodeDescription").GetString());
    }

    [Fact]
    public async Task Add_CategoryWithItsCode()
    {
        // Adding a category must answer with result true, after which its row shows the code's
        // name.
        Assert.True((await PostAsync("/Admin/StripeTaxProCategory/TaxCategoryAdd", ("Name", "Food"), ("DisplayOrder", "4"), ("StripeTaxCode", "txcd_40060003"))).GetProperty("result").GetBoolean());
        var food = (await GridAsync()).Single(row => row.GetProperty("name").GetString() == "Food");
        Assert.Equal("Food for Immediate Consumption", food.GetProperty("taxCodeName").GetString());
    }

    [Fact]
    public async Task Update_ChecksTheCodesFormatAndAvailability()
    {
        // "clothes" fails the format check, while a well-formed code that Stripe does not offer
        // gives an error naming that code.
        Assert.Contains("not a valid", (await PostAsync("/Admin/StripeTaxProCategory/TaxCategoryUpdate", ("Id", "2"), ("Name", "Clothing"), ("StripeTaxCode", "clothes"))).GetProperty("error").GetString());
        Assert.Contains("txcd_12345678", (await PostAsync("/Admin/StripeTaxProCategory/TaxCategoryUpdate", ("Id", "2"), ("Name", "Clothing"), ("StripeTaxCode", "txcd_12345678"))).GetProperty("error").GetString());
        // A valid update renames category 2 and stores its code as a generic attribute. Category 2
        // stays named Apparel in this class's shared store afterwards.
        await factory.CreateClient().PostAsync("/Admin/StripeTaxProCategory/TaxCategoryUpdate", new FormUrlEncodedContent(new Dictionary<string, string> { ["Id"] = "2", ["Name"] = "Apparel", ["StripeTaxCode"] = "txcd_30011000" }));
        Assert.Equal("txcd_30011000", await AttributeAsync(2));
        Assert.Equal("Clothing and footwear", (await GridAsync()).Single(row => row.GetProperty("name").GetString() == "Apparel").GetProperty("taxCodeName").GetString());
    }

    [Fact]
    public async Task Delete_RemovesTheCategoryAndItsCode()
    {
        await PostAsync("/Admin/StripeTaxProCategory/TaxCategoryAdd", ("Name", "Toys"), ("StripeTaxCode", "txcd_99999999"));
        var id = (await GridAsync()).Single(row => row.GetProperty("name").GetString() == "Toys").GetProperty("id").GetInt32();
        // Deleting through the plugin must remove both the grid row and the stored tax code
        // attribute.
        await factory.CreateClient().PostAsync($"/Admin/StripeTaxProCategory/CategoryDelete?id={id}", null);
        Assert.DoesNotContain(await GridAsync(), row => row.GetProperty("id").GetInt32() == id);
        Assert.Null(await AttributeAsync(id));
    }
}
