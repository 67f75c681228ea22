// Stand-in for the Stripe Tax API (api.stripe.com): answers the plugin's Stripe.net calls in process (settings, tax codes,
// calculations, transactions, reversals), computed from each request with a small rate table and kept in memory.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using Form = System.Collections.Generic.Dictionary<string, string>;

namespace Nop.StandIns;

/// <summary>Answers Stripe Tax API requests in process, in Stripe's JSON shapes</summary>
public class StripeApiStandIn
{
    #region Fields

    protected const string NONTAXABLE = "txcd_00000000";
    protected readonly ConcurrentDictionary<string, JsonObject> _calculations = new();
    protected readonly ConcurrentDictionary<string, JsonObject> _transactions = new();
    protected readonly ConcurrentDictionary<string, long> _remaining = new();
    protected readonly ConcurrentDictionary<string, string> _idempotent = new();
    protected readonly object _lock = new();

    /// <summary>Jurisdictions by "country-state" or country: level, name (null = the city), tax type, percent</summary>
    protected static readonly Dictionary<string, (string Level, string Name, string Type, decimal Pct)[]> _rates = new()
    {
        ["US-WA"] = [("state", "Washington", "sales_tax", 6.5m), ("city", null, "sales_tax", 3.75m)],
        ["US-CA"] = [("state", "California", "sales_tax", 7.25m)],
        ["US-NY"] = [("state", "New York", "sales_tax", 4m), ("city", null, "sales_tax", 4.875m)],
        ["US-OR"] = [],
        ["CA-ON"] = [("province", "Ontario", "hst", 13m)],
        ["CA-BC"] = [("country", "Canada", "gst", 5m), ("province", "British Columbia", "pst", 7m)],
        ["CA"] = [("country", "Canada", "gst", 5m)],
        ["DE"] = [("country", "Germany", "vat", 19m)],
        ["GB"] = [("country", "United Kingdom", "vat", 20m)],
        ["FR"] = [("country", "France", "vat", 20m)]
    };

    /// <summary>Tax codes of Stripe's public catalogue: id, name, description</summary>
    protected static readonly string[][] _taxCodes =
    [
        [NONTAXABLE, "Nontaxable", "A product or service on which no tax is charged."],
        ["txcd_10000000", "General - Electronically Supplied Services", "A service delivered online with little human involvement."],
        ["txcd_10103000", "SaaS - personal use", "Online software used for personal purposes."],
        ["txcd_20030000", "General - Services", "A service that no other code describes."],
        ["txcd_30011000", "Clothing and footwear", "Everyday clothing and shoes."],
        ["txcd_32020002", "Medical supplies", "Supplies for medical care, such as bandages."],
        ["txcd_35010000", "Books", "Printed books."],
        ["txcd_40060003", "Food for Immediate Consumption", "Prepared food sold ready to eat."],
        ["txcd_92010001", "Shipping", "Delivery charges billed by the seller."],
        ["txcd_99999999", "General - Tangible Goods", "A physical good that no other code describes."]
    ];

    #endregion

    #region Properties

    /// <summary>Gets or sets the head office that the tax settings report; null = settings pending</summary>
    public StandInHeadOffice HeadOffice { get; set; } = new() { Country = "US", State = "WA", City = "Seattle", PostalCode = "98101", Line1 = "100 Example Street" };

    #endregion

    #region Utilities

    /// <summary>A refusal, answered in Stripe's error shape</summary>
    protected class StandInError(int status, string message, string code = null, string param = null) : Exception(message)
    {
        public int Status => status;
        public JsonObject Body => J(("error", J(("type", "invalid_request_error"), ("message", Message), ("code", code), ("param", param))));
    }

    protected static JsonObject J(params (string Key, JsonNode Value)[] properties) => new(properties.Select(p => KeyValuePair.Create(p.Key, p.Value)));
    protected static StandInError Refuse(string message, string param, string code = "parameter_invalid_integer") => new(400, message, code, param);
    protected static StandInError Missing(string param) => Refuse($"Missing required param: {param}.", param, "parameter_missing");
    protected static string NewId() => Guid.NewGuid().ToString("N")[..24];
    protected static long R(decimal x) => (long)Math.Round(x, MidpointRounding.AwayFromZero);
    protected static string Pct(decimal p) => p.ToString("0.0###", CultureInfo.InvariantCulture);
    protected static string G(Form f, string key) => f.TryGetValue(key, out var v) && v != string.Empty ? v : null;
    protected static long? L(Form f, string key) => G(f, key) is { } v ? long.TryParse(v, out var n) ? n : throw Refuse($"Invalid integer: {v}", key) : null;
    protected static bool Has(Form f, string prefix) => f.Keys.Any(k => k.StartsWith(prefix));
    protected static JsonObject List(IEnumerable<JsonNode> data, string url, bool more = false) => J(("object", "list"), ("data", new JsonArray(data.ToArray())), ("has_more", more), ("url", url));
    protected static JsonObject Address(Form f, string p) => J(new[] { "city", "country", "line1", "line2", "postal_code", "state" }.Select(n => (n, (JsonNode)G(f, $"{p}[{n}]"))).ToArray());
    protected static IEnumerable<JsonNode> Parts(JsonObject t) => t["line_items"]["data"].AsArray().Append(t["shipping_cost"]).Where(n => n != null);
    protected static long Total(JsonObject t) => Parts(t).Sum(n => (long)n["amount"] + (long)n["amount_tax"]);

    protected static Form Parse(string text)
    {
        static string Dec(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));
        var form = new Form();
        foreach (var pair in (text ?? string.Empty).TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            form[Dec(pair.Split('=')[0])] = pair.Contains('=') ? Dec(pair[(pair.IndexOf('=') + 1)..]) : string.Empty;
        return form;
    }

    protected static JsonObject Copy(JsonNode from, JsonObject to, params string[] names)
    {
        foreach (var name in names.Where(n => from[n] != null))
            to[name] = from[name].DeepClone();
        return to;
    }

    #endregion

    #region Endpoints

    protected JsonObject Settings(bool live)
    {
        var h = HeadOffice;
        return J(("object", "tax.settings"), ("defaults", J(("tax_behavior", "exclusive"), ("tax_code", "txcd_10000000"))),
            ("head_office", h == null ? null : J(("address", J(("city", h.City), ("country", h.Country), ("line1", h.Line1), ("postal_code", h.PostalCode), ("state", h.State))))),
            ("livemode", live), ("status", h == null ? "pending" : "active"),
            ("status_details", h == null ? J(("pending", J(("missing_fields", new JsonArray("head_office"))))) : J(("active", new JsonObject()))));
    }

    protected static JsonObject TaxCodes(Form f)
    {
        var limit = (int)Math.Clamp(L(f, "limit") ?? 10, 1, 100);
        var after = G(f, "starting_after");
        var start = Array.FindIndex(_taxCodes, c => c[0] == after) + 1;
        return List(_taxCodes.Skip(start).Take(limit).Select(c => J(("id", c[0]), ("object", "tax_code"), ("description", c[2]), ("name", c[1]))),
            "/v1/tax_codes", start + limit < _taxCodes.Length);
    }

    protected JsonObject Calculate(Form f, bool live)
    {
        const string A = "customer_details[address]";
        var currency = G(f, "currency")?.ToLowerInvariant() ?? throw Missing("currency");
        var address = Address(f, A);
        var country = ((string)address["country"])?.ToUpperInvariant() ?? throw Missing(A + "[country]");
        if (country is "US" or "CA" && address["postal_code"] == null)
            throw Refuse($"A postal code is required for an address in {country}.", A + "[postal_code]", "customer_tax_location_invalid");
        var state = ((string)address["state"])?.ToUpperInvariant();
        var juris = _rates.TryGetValue($"{country}-{state}", out var j) || _rates.TryGetValue(country, out j) ? j : null;
        var over = G(f, "customer_details[taxability_override]") ?? "none";
        var rows = new List<(string Type, string Reason, bool Inclusive, decimal Pct, long Tax, long Taxable)>();
        long sum = 0, excl = 0, incl = 0;

        // taxes one amount: a breakdown by jurisdiction, and rows by tax type for the calculation's breakdown
        JsonObject Tax(string p, string code, JsonObject to)
        {
            var amount = L(f, p + "[amount]") ?? (p == "shipping_cost" ? 0 : throw Missing(p + "[amount]"));
            var behavior = G(f, p + "[tax_behavior]") ?? "exclusive";
            var inclusive = behavior == "inclusive";
            var reason = over is "customer_exempt" or "reverse_charge" ? over : code == NONTAXABLE ? "product_exempt"
                : juris == null ? "not_collecting" : juris.Length == 0 ? "not_subject_to_tax" : "standard_rated";
            var taxed = reason == "standard_rated";
            var rate = taxed ? juris.Sum(x => x.Pct) / 100m : 0m;
            var tax = inclusive ? amount - R(amount / (1 + rate)) : R(amount * rate);
            var taxable = taxed ? (inclusive ? amount - tax : amount) : 0;
            var list = juris?.Length > 0 ? juris : [("country", country, null, 0m)];
            var shares = new long[list.Length];
            for (var i = 0; i < list.Length; i++)
                shares[i] = i == list.Length - 1 ? tax - shares.Sum() : taxed ? R(tax * list[i].Pct / 100m / rate) : 0;
            rows.AddRange(list.GroupBy(x => x.Type).Select(t => (t.Key, reason, inclusive, taxed ? t.Sum(x => x.Pct) : 0, shares.Where((_, i) => list[i].Type == t.Key).Sum(), taxable)));
            sum += amount;
            if (inclusive) incl += tax; else excl += tax;
            var breakdown = list.Select((x, i) => (JsonNode)J(("amount", shares[i]), ("sourcing", "destination"), ("taxability_reason", reason), ("taxable_amount", taxable),
                ("jurisdiction", J(("country", country), ("display_name", x.Name ?? (string)address["city"] ?? "Local"), ("level", x.Level), ("state", x.Level == "country" ? null : state))),
                ("tax_rate_details", x.Type == null ? null : J(("display_name", x.Type == "sales_tax" ? "Sales Tax" : x.Type.ToUpperInvariant()), ("percentage_decimal", Pct(taxed ? x.Pct : 0)), ("tax_type", x.Type)))));
            (to["amount"], to["amount_tax"], to["tax_behavior"], to["tax_code"]) = (amount, tax, behavior, code);
            to["tax_breakdown"] = new JsonArray(breakdown.ToArray());
            return to;
        }

        var lines = new List<JsonNode>();
        for (var i = 0; Has(f, $"line_items[{i}]"); i++)
            lines.Add(Tax($"line_items[{i}]", G(f, $"line_items[{i}][tax_code]") ?? "txcd_10000000", J(("id", "tax_li_" + NewId()), ("object", "tax.calculation_line_item"),
                ("livemode", live), ("quantity", L(f, $"line_items[{i}][quantity]") ?? 1), ("reference", G(f, $"line_items[{i}][reference]")))));
        var shipping = Has(f, "shipping_cost[") ? Tax("shipping_cost", G(f, "shipping_cost[tax_code]") ?? "txcd_92010001", new JsonObject()) : null;
        if (lines.Count == 0 && shipping == null)
            throw Refuse("Nothing to tax: no line_items and no shipping_cost.", "line_items", "parameter_missing");

        var id = "taxcalc_" + NewId();
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var calculation = J(("id", id), ("object", "tax.calculation"), ("amount_total", sum + excl), ("currency", currency),
            ("customer_details", J(("address", address), ("address_source", G(f, "customer_details[address_source]")), ("taxability_override", over))),
            ("expires_at", now + 90 * 86400), ("line_items", List(lines, $"/v1/tax/calculations/{id}/line_items")), ("livemode", live),
            ("ship_from_details", Has(f, "ship_from_details[") ? J(("address", Address(f, "ship_from_details[address]"))) : null),
            ("shipping_cost", shipping), ("tax_amount_exclusive", excl), ("tax_amount_inclusive", incl),
            ("tax_breakdown", new JsonArray(rows.GroupBy(r => (r.Type, r.Reason, r.Inclusive, r.Pct)).Select(g => (JsonNode)J(("amount", g.Sum(r => r.Tax)), ("inclusive", g.Key.Inclusive),
                ("taxability_reason", g.Key.Reason), ("taxable_amount", g.Sum(r => r.Taxable)), ("tax_rate_details", J(("country", country), ("flat_amount", null),
                ("percentage_decimal", Pct(g.Key.Pct)), ("rate_type", "percentage"), ("state", state), ("tax_type", g.Key.Type))))).ToArray())), ("tax_date", L(f, "tax_date") ?? now));
        _calculations[id] = calculation;
        var answer = calculation.DeepClone().AsObject();
        if (!f.Any(kv => kv.Key.StartsWith("expand[") && kv.Value == "line_items"))
            answer["line_items"] = null;
        return answer;
    }

    /// <summary>A transaction of the share take/total of each part of "from" (a calculation, or the transaction reversed)</summary>
    protected JsonObject NewTransaction(JsonObject from, Form f, bool live, bool reversal, long take, long total)
    {
        var id = "tax_" + NewId();
        var type = reversal ? "reversal" : "transaction";
        JsonObject Part(JsonNode n, JsonObject to)
        {
            to["amount"] = R((long)n["amount"] * (decimal)take / total);
            to["amount_tax"] = R((long)n["amount_tax"] * (decimal)take / total);
            return Copy(n, to, "quantity", "reference", "shipping_rate", "tax_behavior", "tax_code");
        }
        var lines = from["line_items"]["data"].AsArray().Select(li => (JsonNode)Part(li, J(("id", "tax_li_" + NewId()), ("object", "tax.transaction_line_item"), ("livemode", live),
            ("metadata", new JsonObject()), ("reversal", reversal ? J(("original_line_item", (string)li["id"])) : null), ("type", type)))).ToList();
        var transaction = Copy(from, J(("id", id), ("object", "tax.transaction"), ("created", DateTimeOffset.UtcNow.ToUnixTimeSeconds()),
            ("line_items", List(lines, $"/v1/tax/transactions/{id}/line_items")), ("livemode", live), ("reference", G(f, "reference") ?? throw Missing("reference")),
            ("metadata", J(f.Where(kv => kv.Key.StartsWith("metadata[")).Select(kv => (kv.Key[9..^1], (JsonNode)kv.Value)).ToArray())),
            ("reversal", reversal ? J(("original_transaction", (string)from["id"])) : null), ("type", type),
            ("shipping_cost", from["shipping_cost"] is { } s ? Part(s, new JsonObject()) : null)), "currency", "customer_details", "ship_from_details", "tax_date");
        // what rounding left over goes to the last part; a reversal's amounts are negative
        var last = Parts(transaction).Last();
        last["amount"] = (long)last["amount"] + take - Total(transaction);
        foreach (var n in Parts(transaction).Where(_ => reversal))
            (n["amount"], n["amount_tax"]) = (-(long)n["amount"], -(long)n["amount_tax"]);
        _transactions[id] = transaction;
        _remaining[id] = reversal ? 0 : take;
        return transaction;
    }

    protected JsonObject FromCalculation(Form f, bool live)
    {
        var calcId = G(f, "calculation") ?? throw Missing("calculation");
        return _calculations.TryGetValue(calcId, out var c) ? NewTransaction(c, f, live, false, Total(c), Math.Max(Total(c), 1))
            : throw new StandInError(404, $"No such calculation: '{calcId}'", "resource_missing", "calculation");
    }

    protected JsonObject Reverse(Form f, bool live)
    {
        var originalId = G(f, "original_transaction") ?? throw Missing("original_transaction");
        if (!_transactions.TryGetValue(originalId, out var o) || (string)o["type"] != "transaction")
            throw new StandInError(404, $"No such transaction: '{originalId}'", "resource_missing", "original_transaction");
        long total = Total(o), left = _remaining[originalId];
        var take = G(f, "mode") switch
        {
            "full" when left != total || left == 0 => throw Refuse("Nothing may have been reversed before a full reversal.", "mode", "invalid_mode"),
            "full" => total,
            "partial" => -(L(f, "flat_amount") ?? throw Missing("flat_amount")),
            _ => throw Refuse("Invalid mode: must be one of full or partial.", "mode", "parameter_invalid_string")
        };
        if (take <= 0 || take > left)
            throw Refuse($"flat_amount must be negative, at most {left} in absolute value.", "flat_amount");
        var reversal = NewTransaction(o, f, live, true, take, total);
        _remaining[originalId] = left - take;
        return reversal;
    }

    #endregion

    #region Methods

    /// <summary>Answers one request sent to api.stripe.com</summary>
    /// <param name="request">The request that Stripe.net built</param>
    /// <returns>Stripe's JSON answer, or its error shape</returns>
    public async Task<HttpResponseMessage> HandleAsync(HttpRequestMessage request)
    {
        var key = request.Headers.Authorization?.Parameter ?? string.Empty;
        var live = key.StartsWith("sk_live_");
        var f = Parse(request.RequestUri?.Query);
        foreach (var kv in Parse(request.Content == null ? null : await request.Content.ReadAsStringAsync()))
            f[kv.Key] = kv.Value;
        var route = $"{request.Method} {request.RequestUri?.AbsolutePath.TrimEnd('/')}";
        var idempotency = request.Headers.TryGetValues("Idempotency-Key", out var values) ? $"{key}|{route}|{values.First()}" : null;
        (int Status, JsonObject Body) answer;
        lock (_lock)
        {
            try
            {
                answer = (200, !live && !key.StartsWith("sk_test_") ? throw new StandInError(401, $"Invalid API Key provided: {key[..Math.Min(8, key.Length)]}****")
                    : idempotency != null && _idempotent.TryGetValue(idempotency, out var cached) ? JsonNode.Parse(cached).AsObject()
                    : route switch
                    {
                        "GET /v1/tax/settings" => Settings(live),
                        "GET /v1/tax_codes" => TaxCodes(f),
                        "POST /v1/tax/calculations" => Calculate(f, live),
                        "POST /v1/tax/transactions/create_from_calculation" => FromCalculation(f, live),
                        "POST /v1/tax/transactions/create_reversal" => Reverse(f, live),
                        _ => throw new StandInError(404, $"Unrecognized request URL ({route}).")
                    });
                if (idempotency != null)
                    _idempotent[idempotency] = answer.Body.ToJsonString();
            }
            catch (StandInError e)
            {
                answer = (e.Status, e.Body);
            }
        }
        var response = new HttpResponseMessage((HttpStatusCode)answer.Status) { RequestMessage = request, Content = new StringContent(answer.Body.ToJsonString()) };
        response.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        response.Headers.Add("Request-Id", "req_" + NewId());
        return response;
    }

    #endregion
}

/// <summary>The head office address that the stand-in's tax settings report</summary>
public class StandInHeadOffice
{
    /// <summary>Two-letter country code</summary>
    public string Country { get; set; }

    /// <summary>State or province code</summary>
    public string State { get; set; }

    /// <summary>City</summary>
    public string City { get; set; }

    /// <summary>Postal code</summary>
    public string PostalCode { get; set; }

    /// <summary>Street address</summary>
    public string Line1 { get; set; }
}
