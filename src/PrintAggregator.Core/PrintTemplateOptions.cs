namespace PrintAggregator.Core;

/// <summary>
/// How PrintTemplateRenderer lays out a ticket. Paths are dot-separated with optional [n] indexes
/// into the normalized order; the defaults match the built-in sample order.
/// </summary>
public sealed class PrintTemplateOptions
{
    public string OrderNumberPath { get; set; } = "orderNumber";
    public string CurrencyPath { get; set; } = "currency";
    public string TotalPath { get; set; } = "total";
    public string CustomerPath { get; set; } = "customer";
    public string ItemsPath { get; set; } = "items";
    public bool PrintDateTime { get; set; } = true;
    public bool IncludeCustomer { get; set; } = true;
    public bool IncludeModifiers { get; set; } = true;
    public bool IncludeNotes { get; set; } = true;
    public bool IncludeTotals { get; set; } = true;
    public bool IncludeRawJson { get; set; }
    public int ItemSpacing { get; set; }

    /// <summary>
    /// The ticket text with {{token}} placeholders; never blank by default, since Render falls
    /// back to this default for a blank template.
    /// </summary>
    public string TemplateText { get; set; } = """
{{provider}} {{orderType}}
Order #{{orderNumber}}
{{dateTime}}

{{customer}}

{{items}}

{{totals}}
""";

    /// <summary>
    /// Token name to its source: "literal:text", "json:path" or a plain path.
    /// </summary>
    public Dictionary<string, string>? CustomTokens { get; set; }
}
