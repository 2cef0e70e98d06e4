/*
 * Builds and saves a two-sheet workbook. A "Sales" sheet holds one row per order in report.Orders
 * under 24 headers, then gets styling, and a "Summary" sheet holds the location, date range,
 * report totals and export time. Cells are addressed by hard-coded column numbers, so the headers
 * array, the per-row writes and the formatting calls must stay aligned.
 */
using ClosedXML.Excel;
using PrintAggregator.Core;

namespace PrintAggregator.App;

/// <summary>
/// Excel export for View sales.
/// </summary>
public static class SalesExcelExporter
{
    public static void Export(
        string filePath,
        DeviceSalesResponse report,
        string locationName,
        DateTime fromDate,
        DateTime toDate)
    {
        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add("Sales");

        var headers = new[]
        {
            "Received Date", "Received Time", "Requested At", "Order", "Provider Order ID",
            "Provider", "Channel", "Order Type", "Status",
            "Customer Name", "Customer Phone", "Customer Email", "Customer Address",
            "Items / Modifiers / Notes", "Item Count",
            "Order Notes", "Subtotal", "Discount", "Tax", "Tip", "Fees", "Total", "Currency",
            "Normalized JSON",
        };

        for (var c = 0; c < headers.Length; c++)
            ws.Cell(1, c + 1).Value = headers[c];

        var row = 2;
        foreach (var o in report.Orders)
        {
            // Parsed values are written as local DateTime so the column date formats apply;
            // unparsable text goes into both columns as is.
            if (DateTimeOffset.TryParse(o.ReceivedAt, out var received))
            {
                // Example: an order received at 18:30 local puts that day at midnight in column 1
                // and shows 6:30 PM in column 2.
                ws.Cell(row, 1).Value = received.LocalDateTime.Date;
                ws.Cell(row, 2).Value = received.LocalDateTime;
            }
            else
            {
                ws.Cell(row, 1).Value = o.ReceivedAt;
                ws.Cell(row, 2).Value = o.ReceivedAt;
            }

            if (DateTimeOffset.TryParse(o.RequestedAt, out var requested))
                ws.Cell(row, 3).Value = requested.LocalDateTime;
            else
                ws.Cell(row, 3).Value = o.RequestedAt ?? string.Empty;

            // Without an order number, the provider order ID fills this column as well.
            ws.Cell(row, 4).Value = o.OrderNumber ?? o.ProviderOrderId;
            ws.Cell(row, 5).Value = o.ProviderOrderId;
            ws.Cell(row, 6).Value = o.Provider;
            ws.Cell(row, 7).Value = o.Channel ?? string.Empty;
            ws.Cell(row, 8).Value = o.OrderType ?? string.Empty;
            ws.Cell(row, 9).Value = o.Status;
            ws.Cell(row, 10).Value = o.CustomerName ?? string.Empty;
            ws.Cell(row, 11).Value = o.CustomerPhone ?? string.Empty;
            ws.Cell(row, 12).Value = o.CustomerEmail ?? string.Empty;
            ws.Cell(row, 13).Value = o.CustomerAddress ?? string.Empty;
            ws.Cell(row, 14).Value = o.ItemsSummary ?? string.Empty;
            ws.Cell(row, 15).Value = o.ItemCount;
            ws.Cell(row, 16).Value = o.OrderNotes ?? string.Empty;

            // A null amount leaves the cell blank rather than writing 0, keeping "missing"
            // distinct from zero.
            SetMoney(ws.Cell(row, 17), o.Subtotal);
            SetMoney(ws.Cell(row, 18), o.Discount);
            SetMoney(ws.Cell(row, 19), o.Tax);
            SetMoney(ws.Cell(row, 20), o.Tip);
            SetMoney(ws.Cell(row, 21), o.Fees);
            SetMoney(ws.Cell(row, 22), o.Total);

            // A per-order currency takes precedence over the report-wide one.
            ws.Cell(row, 23).Value = o.Currency ?? report.Currency;
            ws.Cell(row, 24).Value = o.NormalizedJson ?? string.Empty;

            row++;
        }

        var headerRange = ws.Range(1, 1, 1, headers.Length);
        headerRange.Style.Font.Bold = true;
        headerRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#202020");
        headerRange.Style.Font.FontColor = XLColor.White;
        headerRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        ws.Row(1).Height = 24;
        ws.SheetView.FreezeRows(1);
        // Runs after the loop, so the filter covers the header and every data row.
        ws.RangeUsed()?.SetAutoFilter();

        // Whole-column formats affect only date or number values; text fallbacks from the loop
        // display unchanged.
        ws.Column(1).Style.DateFormat.Format = "yyyy-mm-dd";
        ws.Column(2).Style.DateFormat.Format = "h:mm AM/PM";
        ws.Column(3).Style.DateFormat.Format = "yyyy-mm-dd h:mm AM/PM";
        // Columns 17 to 22 are Subtotal through Total; Currency in 23 stays text.
        for (var moneyCol = 17; moneyCol <= 22; moneyCol++)
            ws.Column(moneyCol).Style.NumberFormat.Format = "$#,##0.00";

        // Widths from content are clamped to between 9 and 30; the long text columns get fixed
        // widths with wrapping instead.
        ws.Columns(1, 13).AdjustToContents(9d, 30d);
        ws.Column(14).Width = 55;
        ws.Column(16).Width = 35;
        ws.Column(24).Width = 65;
        ws.Columns(14, 16).Style.Alignment.WrapText = true;
        ws.Column(24).Style.Alignment.WrapText = true;

        var summary = wb.Worksheets.Add("Summary");
        summary.Cell("A1").Value = "PrintAggregator Sales Export";
        summary.Cell("A1").Style.Font.Bold = true;
        summary.Cell("A1").Style.Font.FontSize = 20;

        summary.Cell("A3").Value = "Location";
        summary.Cell("B3").Value = locationName;
        summary.Cell("A4").Value = "From";
        summary.Cell("B4").Value = fromDate.Date;
        summary.Cell("B4").Style.DateFormat.Format = "yyyy-mm-dd";
        summary.Cell("A5").Value = "To";
        summary.Cell("B5").Value = toDate.Date;
        summary.Cell("B5").Style.DateFormat.Format = "yyyy-mm-dd";
        summary.Cell("A6").Value = "Filtered orders";
        // Counts and totals come from the report object, not from summing the rows written above.
        summary.Cell("B6").Value = report.OrderCount;
        summary.Cell("A7").Value = "Filtered total sales";
        summary.Cell("B7").Value = report.TotalSales;
        summary.Cell("B7").Style.NumberFormat.Format = "$#,##0.00";
        summary.Cell("A8").Value = "Currency";
        summary.Cell("B8").Value = report.Currency;
        summary.Cell("A9").Value = "Exported at";
        // Local machine time, matching the local conversion used for order timestamps.
        summary.Cell("B9").Value = DateTime.Now;
        summary.Cell("B9").Style.DateFormat.Format = "yyyy-mm-dd h:mm AM/PM";
        summary.Range("A3:A9").Style.Font.Bold = true;
        summary.Columns().AdjustToContents();

        wb.SaveAs(filePath);
    }

    private static void SetMoney(IXLCell cell, decimal? value)
    {
        if (value.HasValue)
            cell.Value = value.Value;
    }
}
