/*
 * Renders one fixed order JSON through PrintTemplateRenderer.Render and compares the decoded
 * ticket text. The summary supplies the provider and order type; the order supplies everything
 * else through the template's paths and custom tokens.
 */
using System.Text;
using System.Text.Json;
using PrintAggregator.Core;

namespace PrintAggregator.Tests;

public class RenderTests
{
    private const string Order = """
{
  "orderNumber": "42", "currency": "USD", "subtotal": 20, "tax": 2.6, "total": 22.6, "tableNumber": 7,
  "customer": { "name": "Ana", "phone": "555-0100" },
  "items": [
    { "name": "Soup", "quantity": 2, "price": 4.5, "notes": "Hot", "modifiers": [{ "name": "Bread", "price": 1 }] },
    { "name": "Tea" }
  ]
}
""";

    private static readonly ClaimedOrderSummary Summary = new() { Provider = "ubereats", ProviderOrderId = "UE-42", OrderType = "delivery" };

    /// <summary>
    /// The order is parsed afresh for each call and disposed once Render has returned its bytes.
    /// </summary>
    private static string Render(PrintTemplateOptions options)
    {
        using var order = JsonDocument.Parse(Order);
        return Encoding.UTF8.GetString(PrintTemplateRenderer.Render(order.RootElement, Summary, options));
    }

    [Fact]
    public void TicketShowsItemsTotalsCustomerAndCustomTokens()
    {
        var ticket = Render(new PrintTemplateOptions
        {
            TemplateText = "{{provider}} #{{orderNumber}} {{shop}} {{table}} {{second}} {{mystery}}\n{{customer}}\n{{items}}\n{{totals}}",
            CustomTokens = new() { ["shop"] = "literal:Main St", ["table"] = "json:tableNumber", ["second"] = "items[1].name" },
        });

        // Soup shows quantity 2 at 4.50 in the order's USD, and its modifier is indented and
        // priced without currency. Tea has no quantity or price, so it shows just 1 x Tea. The two
        // trailing empty strings mean the ticket ends with two line breaks.
        var expected = new[]
        {
            "ubereats #42 Main St 7 Tea {{mystery}}", "Ana", "555-0100",
            "2 x Soup  4.50 USD", "   + Bread  1.00", "   NOTE: Hot", "1 x Tea",
            "Subtotal: 20.00 USD", "Tax: 2.60 USD", "*** TOTAL: 22.60 USD ***", "", "",
        };
        Assert.Equal(string.Join(Environment.NewLine, expected), ticket);
    }

    [Fact]
    public void BlankTemplateFallsBackToTheDefault()
    {
        // A whitespace-only template counts as blank, so the default TemplateText applies.
        var ticket = Render(new PrintTemplateOptions { TemplateText = "  " });

        Assert.StartsWith("ubereats delivery" + Environment.NewLine + "Order #42", ticket);
        Assert.Contains("*** TOTAL: 22.60 USD ***", ticket);
        Assert.DoesNotContain("{{", ticket);
    }
}
