/*
 * Holds the shapes for device API JSON and turns an order into receipt bytes. The shapes cover a
 * sales page with its order rows, and a claimed print job with its printer, route, order summary
 * and order JSON. Render gathers built-in values from the order JSON and the summary, then
 * replaces {{token}} placeholders in a template. It then trims line ends and trailing blank lines
 * and encodes the text as UTF-8. Preview feeds Render a built-in sample or the JSON it is given.
 * Value lookups go through TryResolve, which walks dotted paths with optional [n] indexes and
 * falls back to case-insensitive property names.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace PrintAggregator.Core;

/// <summary>
/// NextOffset is nullable, so a page with no following offset can carry null. Orders starts as an
/// empty list, not null, when the JSON omits it.
/// </summary>
public sealed class DeviceSalesResponse
{
    public bool Ok { get; set; }
    public int Days { get; set; }
    public int Offset { get; set; }

    [JsonPropertyName("order_count")]
    public int OrderCount { get; set; }

    [JsonPropertyName("total_sales")]
    public decimal TotalSales { get; set; }

    public string Currency { get; set; } = string.Empty;

    [JsonPropertyName("has_more")]
    public bool HasMore { get; set; }

    [JsonPropertyName("next_offset")]
    public int? NextOffset { get; set; }

    public List<DeviceSaleRow> Orders { get; set; } = new();
}

/// <summary>
/// Money fields are nullable decimals, so a missing amount stays distinct from zero. ItemCount is a
/// plain int and reads 0 when absent.
/// </summary>
public sealed class DeviceSaleRow
{
    public string Id { get; set; } = string.Empty;
    public string Provider { get; set; } = string.Empty;

    [JsonPropertyName("provider_order_id")]
    public string ProviderOrderId { get; set; } = string.Empty;

    [JsonPropertyName("order_number")]
    public string? OrderNumber { get; set; }

    public string? Channel { get; set; }

    [JsonPropertyName("order_type")]
    public string? OrderType { get; set; }

    [JsonPropertyName("requested_at")]
    public string? RequestedAt { get; set; }

    [JsonPropertyName("customer_name")]
    public string? CustomerName { get; set; }

    [JsonPropertyName("customer_phone")]
    public string? CustomerPhone { get; set; }

    [JsonPropertyName("customer_email")]
    public string? CustomerEmail { get; set; }

    [JsonPropertyName("customer_address")]
    public string? CustomerAddress { get; set; }

    public string Status { get; set; } = string.Empty;
    [JsonPropertyName("received_at")]
    public string ReceivedAt { get; set; } = string.Empty;
    [JsonPropertyName("items_summary")]
    public string? ItemsSummary { get; set; }
    [JsonPropertyName("order_notes")]
    public string? OrderNotes { get; set; }
    public decimal? Subtotal { get; set; }
    public decimal? Discount { get; set; }
    public decimal? Tax { get; set; }
    public decimal? Tip { get; set; }
    public decimal? Fees { get; set; }
    public decimal? Total { get; set; }
    public string? Currency { get; set; }
    [JsonPropertyName("item_count")]
    public int ItemCount { get; set; }
    /// <summary>
    /// Order JSON carried as a string and not parsed by this type.
    /// </summary>
    [JsonPropertyName("normalized_json")]
    public string? NormalizedJson { get; set; }
}

/// <summary>
/// A print job the device has claimed: where it prints, and the order it prints.
/// </summary>
public sealed class ClaimedPrintJob
{
    [JsonPropertyName("print_job_id")]
    public string PrintJobId { get; set; } = string.Empty;

    [JsonPropertyName("order_id")]
    public string OrderId { get; set; } = string.Empty;

    /// <summary>
    /// Printer and Route start as empty objects, so they are not null when the JSON omits them.
    /// </summary>
    public ClaimedPrinter Printer { get; set; } = new();
    public ClaimedRoute Route { get; set; } = new();

    [JsonPropertyName("order_summary")]
    public ClaimedOrderSummary OrderSummary { get; set; } = new();

    /// <summary>
    /// The normalized order, as PrintTemplateRenderer.Render takes it.
    /// </summary>
    public JsonElement Order { get; set; }
}

public sealed class ClaimedPrinter
{
    [JsonPropertyName("system_name")]
    public string SystemName { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;
}

public sealed class ClaimedRoute
{
    public string Key { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}

/// <summary>
/// The order's header fields as the device API sends them; ReceivedAt is text, parsed when
/// rendering.
/// </summary>
public sealed class ClaimedOrderSummary
{
    public string Provider { get; set; } = string.Empty;

    [JsonPropertyName("provider_order_id")]
    public string ProviderOrderId { get; set; } = string.Empty;

    [JsonPropertyName("order_number")]
    public string? OrderNumber { get; set; }

    [JsonPropertyName("order_type")]
    public string? OrderType { get; set; }

    [JsonPropertyName("received_at")]
    public string ReceivedAt { get; set; } = string.Empty;
}

public static partial class PrintTemplateRenderer
{
    /// <summary>
    /// Sample order that Preview renders when no JSON is given. Preview reads its top-level
    /// provider, providerOrderId, orderNumber and orderType for the summary, and its subtotal
    /// through fees keys feed BuildTotals.
    /// </summary>
    public const string CloudWaitressNormalizedSample = """
{
  "provider": "cloudwaitress",
  "providerOrderId": "ord_demo_1024",
  "orderNumber": "1024",
  "orderType": "pickup",
  "status": "unconfirmed",
  "customer": {
    "name": "Test Customer",
    "phone": "416-555-0102",
    "email": "customer@example.com",
    "address": "10 Sample Street"
  },
  "items": [
    { "name": "Burger", "quantity": 1, "price": 14.99, "notes": "No onions", "modifiers": [{ "name": "Extra cheese", "price": 1.50 }] },
    { "name": "Fries", "quantity": 2, "price": 4.50, "modifiers": [] }
  ],
  "subtotal": 25.49,
  "discount": 0,
  "tax": 3.31,
  "tip": 2.00,
  "fees": 0,
  "total": 30.80,
  "currency": "CAD",
  "rawPayload": {
    "event": "order_new",
    "event_id": "evt_demo_1024",
    "restaurant_id": "Rst_demo",
    "data": {
      "order": {
        "_id": "ord_demo_1024",
        "number": "1024",
        "status": "unconfirmed",
        "bill": { "currency": "CAD", "total": 30.80, "total_cents": 3080 },
        "customer": { "name": "Test Customer", "email": "customer@example.com" },
        "dishes": []
      }
    }
  }
}
""";

    /// <summary>
    /// Matches {{name}} where the name starts with a letter and is at most 64 characters of
    /// letters, digits, underscore, dot or hyphen; group 1 is the name. So {{order.number}}
    /// matches, while {{1x}} and {{ name }} do not and print as written.
    /// </summary>
    [GeneratedRegex(@"\{\{([A-Za-z][A-Za-z0-9_.-]{0,63})\}\}")]
    private static partial Regex TokenRegex();

    /// <summary>
    /// Builds every built-in value up front, even ones the template never uses, then replaces
    /// tokens in one regex pass. A built-in wins over a custom token of the same name. The result
    /// ends with two newlines after the last non-blank line.
    /// </summary>
    public static byte[] Render(JsonElement order, ClaimedOrderSummary summary, PrintTemplateOptions options)
    {
        // Falls back from the configured path, to the summary number, to the provider order id, to
        // the word Order. Blank values are skipped and the chosen one is trimmed.
        var orderNumber = FirstNonEmpty(ReadString(order, options.OrderNumberPath), summary.OrderNumber, summary.ProviderOrderId, "Order");
        var provider = FirstNonEmpty(summary.Provider, ReadString(order, "provider"), "Order");
        // The final empty string means a missing type leaves the token blank instead of printing a
        // placeholder word.
        var orderType = FirstNonEmpty(summary.OrderType, ReadString(order, "orderType"), ReadString(order, "order_type"), string.Empty);
        // An empty or unreadable ReceivedAt falls back to the current time.
        var received = ParseDate(summary.ReceivedAt) ?? DateTimeOffset.Now;
        // Currency has no summary fallback; CAD is used whenever the path yields nothing
        // non-blank.
        var currency = FirstNonEmpty(ReadString(order, options.CurrencyPath), "CAD");
        var totalValue = ReadDecimal(order, options.TotalPath);
        // Converted to the machine's local zone, in a fixed invariant format with an unpadded
        // 12-hour clock and AM/PM.
        var dateTimeText = options.PrintDateTime ? received.ToLocalTime().ToString("yyyy-MM-dd h:mm tt", CultureInfo.InvariantCulture) : string.Empty;
        var customerText = options.IncludeCustomer ? BuildCustomer(order, options.CustomerPath) : string.Empty;
        // Items are always built, unlike customer and totals, so {{items}} shows No items when the
        // path misses.
        var itemsText = BuildItems(order, options.ItemsPath, options.IncludeModifiers, options.IncludeNotes, currency, options.ItemSpacing);
        var totalsText = options.IncludeTotals ? BuildTotals(order, totalValue, currency) : string.Empty;
        var rawJson = options.IncludeRawJson ? order.GetRawText() : string.Empty;
        // Keys ignore case, so {{ORDERNUMBER}} and {{orderNumber}} give the same value.
        var builtIns = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["dateTime"] = dateTimeText,
            ["orderNumber"] = orderNumber,
            ["provider"] = provider,
            ["orderType"] = orderType,
            ["customer"] = customerText,
            ["items"] = itemsText,
            ["totals"] = totalsText,
            ["total"] = totalValue.HasValue ? Money(totalValue.Value) : string.Empty,
            ["currency"] = currency,
            ["rawJson"] = rawJson
        };

        // A null or whitespace-only template falls back to the default template of a new options
        // object.
        var template = string.IsNullOrWhiteSpace(options.TemplateText) ? new PrintTemplateOptions().TemplateText : options.TemplateText;
        var text = TokenRegex().Replace(template, match =>
        {
            var token = match.Groups[1].Value;
            if (builtIns.TryGetValue(token, out var builtIn))
            {
                return builtIn;
            }

            // A custom token maps a name to a source string that ResolveCustomValue reads from the
            // order. Case matching here follows the comparer of the CustomTokens dictionary.
            if (options.CustomTokens is not null && options.CustomTokens.TryGetValue(token, out var sourcePath))
            {
                return ResolveCustomValue(order, sourcePath);
            }

            // Unknown tokens stay in the text as written; for example, {{totl}} prints literally.
            return match.Value;
        });

        // Folds CRLF to LF before splitting. Template line ends and the Environment.NewLine joins
        // inside the customer, items and totals text all become separate lines, and TrimEnd drops
        // trailing spaces.
        var lines = text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n')
            .Select(line => line.TrimEnd())
            .ToList();
        // Removes trailing blank lines, such as those left when an empty section like {{totals}}
        // ends the template.
        while (lines.Count > 0 && string.IsNullOrWhiteSpace(lines[^1]))
        {
            lines.RemoveAt(lines.Count - 1);
        }

        // Rejoins with the platform newline and appends two more line breaks after the last line.
        return Encoding.UTF8.GetBytes(string.Join(Environment.NewLine, lines) + Environment.NewLine + Environment.NewLine);
    }

    /// <summary>
    /// Renders the given JSON, or the sample when it is null or blank, and decodes the bytes back
    /// to text. The summary comes from the same JSON with fallback values, and ReceivedAt is the
    /// current time, so dateTime shows now. Invalid JSON throws from JsonDocument.Parse.
    /// </summary>
    public static string Preview(PrintTemplateOptions options, string? json = null)
    {
        // The document is disposed when this block ends, so Render must finish with the root
        // element inside it.
        using (var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? CloudWaitressNormalizedSample : json))
        {
            var summary = new ClaimedOrderSummary
            {
                Provider = ReadString(doc.RootElement, "provider") ?? "cloudwaitress",
                ProviderOrderId = ReadString(doc.RootElement, "providerOrderId") ?? "TEST-1024",
                OrderNumber = ReadString(doc.RootElement, "orderNumber") ?? "TEST-1024",
                OrderType = ReadString(doc.RootElement, "orderType") ?? "pickup",
                ReceivedAt = DateTimeOffset.Now.ToString("O")
            };
            return Encoding.UTF8.GetString(Render(doc.RootElement, summary, options));
        }
    }

    /// <summary>
    /// Blank input gives an empty string, and a literal: prefix returns the rest as written. An
    /// optional json: prefix is stripped, and whatever remains is read as a path. For example,
    /// literal:Thanks! yields Thanks!, while json:customer.name and customer.name resolve the same.
    /// </summary>
    public static string ResolveCustomValue(JsonElement order, string source)
    {
        var path = source?.Trim() ?? string.Empty;
        if (path.Length == 0)
        {
            return string.Empty;
        }

        if (path.StartsWith("literal:", StringComparison.OrdinalIgnoreCase))
        {
            // Cuts exactly the eight prefix characters without trimming again, so literal: Hi
            // keeps its leading space.
            return path[8..];
        }

        if (path.StartsWith("json:", StringComparison.OrdinalIgnoreCase))
        {
            path = path[5..].Trim();
        }

        // A path that resolves to nothing prints empty. A bare json: leaves a blank path, which
        // resolves to the whole order.
        if (!TryResolve(order, path, out var value))
        {
            return string.Empty;
        }

        // Objects and arrays come out as raw JSON text, and numbers keep their source spelling, so
        // 1.50 stays 1.50.
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? string.Empty,
            JsonValueKind.Number => value.GetRawText(),
            JsonValueKind.True or JsonValueKind.False => value.GetRawText(),
            JsonValueKind.Null or JsonValueKind.Undefined => string.Empty,
            _ => value.GetRawText()
        };
    }

    /// <summary>
    /// Lists name, phone, email and address in that order, one per line, skipping blank ones. A
    /// missing or non-object customer gives an empty section.
    /// </summary>
    private static string BuildCustomer(JsonElement order, string path)
    {
        if (!TryResolve(order, path, out var customer) || customer.ValueKind != JsonValueKind.Object)
        {
            return string.Empty;
        }

        var parts = new[]
        {
            ReadString(customer, "name"),
            ReadString(customer, "phone"),
            ReadString(customer, "email"),
            ReadString(customer, "address")
        }.Where(value => !string.IsNullOrWhiteSpace(value));
        return string.Join(Environment.NewLine, parts);
    }

    /// <summary>
    /// Writes quantity x name with an optional price and currency for each item, then indented
    /// modifier and note lines. Between items, but not after the last, it adds up to three blank
    /// lines. A missing or non-array path yields No items.
    /// </summary>
    private static string BuildItems(JsonElement order, string path, bool includeModifiers, bool includeNotes, string currency, int itemSpacing)
    {
        if (!TryResolve(order, path, out var itemsElement) || itemsElement.ValueKind != JsonValueKind.Array)
        {
            return "No items";
        }

        var lines = new List<string>();
        var itemList = itemsElement.EnumerateArray().ToList();
        // Out-of-range spacing is clamped; 5 becomes 3 and -1 becomes 0.
        var spacing = Math.Clamp(itemSpacing, 0, 3);
        for (var itemIndex = 0; itemIndex < itemList.Count; itemIndex++)
        {
            var item = itemList[itemIndex];
            var name = FirstNonEmpty(ReadString(item, "name"), "Item");
            // Tries quantity, then qty, then defaults to 1. Format 0.## prints 2 as 2 and 1.5 as
            // 1.5.
            var quantity = ReadDecimal(item, "quantity") ?? ReadDecimal(item, "qty") ?? 1m;
            var price = ReadDecimal(item, "price");
            // For example, quantity 1, name Burger, price 14.99 and currency CAD give 1 x Burger
            // 14.99 CAD.
            lines.Add($"{quantity.ToString("0.##", CultureInfo.InvariantCulture)} x {name}" + (price.HasValue ? "  " + Money(price.Value) + " " + currency : string.Empty));
            if (includeModifiers && TryResolve(item, "modifiers", out var modifiers) && modifiers.ValueKind == JsonValueKind.Array)
            {
                foreach (var modifier in modifiers.EnumerateArray())
                {
                    var modName = FirstNonEmpty(ReadString(modifier, "name"), "Modifier");
                    var modPrice = ReadDecimal(modifier, "price");
                    // Modifier lines carry a price but no currency, e.g. + Extra cheese  1.50
                    // after three spaces.
                    lines.Add("   + " + modName + (modPrice.HasValue ? "  " + Money(modPrice.Value) : string.Empty));
                }
            }

            if (includeNotes)
            {
                // Reads notes, then note; with neither present, the empty fallback adds no line.
                var notes = FirstNonEmpty(ReadString(item, "notes"), ReadString(item, "note"), string.Empty);
                if (!string.IsNullOrWhiteSpace(notes))
                {
                    lines.Add("   NOTE: " + notes);
                }
            }

            if (itemIndex < itemList.Count - 1)
            {
                for (var spaceIndex = 0; spaceIndex < spacing; spaceIndex++)
                {
                    lines.Add(string.Empty);
                }
            }
        }

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Emits only the amounts present, in a fixed order, with TOTAL last and wrapped in asterisks.
    /// The total comes from the configured path, the others from fixed top-level keys. A zero
    /// discount still prints, as Discount: 0.00 CAD, because zero is a value.
    /// </summary>
    private static string BuildTotals(JsonElement order, decimal? total, string currency)
    {
        var lines = new List<string>();
        AddMoney(lines, "Subtotal", ReadDecimal(order, "subtotal"), currency);
        AddMoney(lines, "Discount", ReadDecimal(order, "discount"), currency);
        AddMoney(lines, "Tax", ReadDecimal(order, "tax"), currency);
        AddMoney(lines, "Tip", ReadDecimal(order, "tip"), currency);
        AddMoney(lines, "Fees", ReadDecimal(order, "fees"), currency);
        AddMoney(lines, "TOTAL", total, currency, bold: true);
        return string.Join(Environment.NewLine, lines);
    }

    private static void AddMoney(List<string> lines, string label, decimal? value, string currency, bool bold = false)
    {
        // A null amount, from a missing key or an unreadable value, adds no line.
        if (!value.HasValue)
        {
            return;
        }

        lines.Add($"{(bold ? "*** " : string.Empty)}{label}: {Money(value.Value)} {currency}{(bold ? " ***" : string.Empty)}");
    }

    /// <summary>
    /// Always two decimals with a dot whatever the machine culture, so 30.8 prints as 30.80.
    /// </summary>
    private static string Money(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);

    private static DateTimeOffset? ParseDate(string? value) =>
        DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed) ? parsed : null;

    /// <summary>
    /// Numbers come back as raw JSON text and booleans as lowercase words. Objects, arrays, null
    /// and missing paths give null, so the callers' fallbacks take over.
    /// </summary>
    private static string? ReadString(JsonElement root, string path)
    {
        if (!TryResolve(root, path, out var value))
        {
            return null;
        }

        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number => value.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => null
        };
    }

    /// <summary>
    /// Accepts a JSON number that fits in decimal, or a string parsed with invariant culture and
    /// NumberStyles.Any, so text like 1,234.50 reads as 1234.50. Anything else yields null.
    /// </summary>
    private static decimal? ReadDecimal(JsonElement root, string path)
    {
        if (!TryResolve(root, path, out var value))
        {
            return null;
        }

        if (value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var number))
        {
            return number;
        }

        if (value.ValueKind == JsonValueKind.String && decimal.TryParse(value.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out number))
        {
            return number;
        }

        return null;
    }

    /// <summary>
    /// Walks a dotted path from root, where each segment is an optional property name plus an
    /// optional [n] index. For example, items[0].name takes items, then element 0, then name, and
    /// [1] alone indexes the current array. A blank path returns the root itself. On false, the out
    /// value is not meaningful.
    /// </summary>
    private static bool TryResolve(JsonElement root, string path, out JsonElement value)
    {
        value = root;
        if (string.IsNullOrWhiteSpace(path))
        {
            return true;
        }

        foreach (var rawPart in path.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var part = rawPart;
            int? index = null;
            var open = rawPart.IndexOf('[');
            // A non-integer index such as a[x] uses the name a with no index. A segment not ending
            // in a bracket, such as a[1, is used whole as a property name.
            if (open >= 0 && rawPart.EndsWith(']'))
            {
                part = rawPart[..open];
                if (int.TryParse(rawPart[(open + 1)..^1], out var parsedIndex))
                {
                    index = parsedIndex;
                }
            }

            if (part.Length > 0)
            {
                if (value.ValueKind != JsonValueKind.Object || !TryGetPropertyIgnoreCase(value, part, out value))
                {
                    return false;
                }
            }

            if (index.HasValue)
            {
                // A negative or out-of-range index fails instead of throwing.
                if (value.ValueKind != JsonValueKind.Array || index.Value < 0 || index.Value >= value.GetArrayLength())
                {
                    return false;
                }

                value = value[index.Value];
            }
        }

        return true;
    }

    /// <summary>
    /// Tries an exact match first, then takes the first case-insensitive match in document order.
    /// So with both Total and total present, TOTAL returns whichever comes first.
    /// </summary>
    private static bool TryGetPropertyIgnoreCase(JsonElement element, string name, out JsonElement value)
    {
        if (element.TryGetProperty(name, out value))
        {
            return true;
        }

        foreach (var prop in element.EnumerateObject())
        {
            if (string.Equals(prop.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = prop.Value;
                return true;
            }
        }

        value = default;
        return false;
    }

    /// <summary>
    /// Returns the first value that is not null, empty or whitespace, trimmed, or an empty string
    /// if none qualifies.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
}
