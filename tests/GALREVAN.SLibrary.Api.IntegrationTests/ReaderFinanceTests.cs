/*
 * Checks reader billing: invoices paid in parts, adjusted, voided and refunded; deposits topped
 * up, held, released, spent and refunded; and the lookup of a lent copy for a loss charge. After
 * each stage, Summary reads the reader's financial summary into a tuple of invoiced, paid, due and
 * free-deposit amounts, so whole states can be compared in one assertion.
 */
using System.Text.Json.Nodes;

namespace GALREVAN.SLibrary.Api.IntegrationTests;

public class ReaderFinanceTests(ApiFactory factory) : IClassFixture<ApiFactory>
{
    private const string Url = "/v1/reader-finance";

    private static async Task<(decimal invoiced, decimal paid, decimal due, decimal free)> Summary(HttpClient client, Guid reader)
    {
        var summary = await client.GetAsync($"/v1/readers/{reader}/financial-summary").Data();
        return ((decimal)summary["totalInvoiced"], (decimal)summary["totalPaid"], (decimal)summary["totalDue"], (decimal)summary["depositFree"]);
    }

    [Fact]
    public async Task An_invoice_is_paid_in_parts_adjusted_voided_and_refunded()
    {
        var client = factory.Client();
        var reader = Guid.NewGuid();
        var cash = (string)(await client.Post($"{Url}/payment-types", new { name = "Tiền mặt", code = "CASH" }).Data())["id"];
        var invoice = (string)(await client.Post($"{Url}/invoices", new { readerId = reader, kind = "fine", amount = 100000m }).Data())["id"];
        // Pay closes over the invoice and the cash payment type, so each call pays that invoice in
        // cash.
        Task<JsonNode> Pay(decimal amount) => client.Post($"{Url}/invoices/{invoice}/payments", new { amount, paymentTypeId = cash }).Data();

        Assert.Equal("PartlyPaid", (string)(await Pay(30000m))["status"]);
        var adjustment = (string)(await client.Post($"{Url}/invoices/{invoice}/adjustments", new { amount = 20000m, reason = "Giảm" }).Data())["id"];
        // The 20000 adjustment is not yet approved, so due stays at 100000 − 30000 = 70000.
        Assert.Equal((100000m, 30000m, 70000m, 0m), await Summary(client, reader));
        // Approval lowers due to 100000 − 30000 − 20000 = 50000, while invoiced stays at 100000.
        Assert.Equal(50000m, (decimal)(await client.PutAsync($"{Url}/adjustments/{adjustment}/approve", null).Data())["due"]);
        // 60000 is more than the 50000 due.
        Assert.Equal("AmountExceedsDue", await client.Post($"{Url}/invoices/{invoice}/payments", new { amount = 60000m, paymentTypeId = cash }).Refusal());
        Assert.Equal("Paid", (string)(await Pay(50000m))["status"]);
        Assert.Equal((100000m, 80000m, 0m, 0m), await Summary(client, reader));
        // An invoice that has payments cannot be cancelled.
        Assert.Equal("InvoiceHasPayments", await client.Post($"{Url}/invoices/{invoice}/cancel", new { reason = "x" }).Refusal());

        // Picks the 50000 payment from the invoice's transactions so it can be voided.
        var payment = (await client.GetAsync($"{Url}/invoices/{invoice}").Data())["transactions"].AsArray().Single(x => (decimal)x["amount"] == 50000m)["id"];
        var voided = await client.Post($"{Url}/transactions/{payment}/void", new { reason = "nhầm" }).Data();
        // Voiding it restores 50000 due and the PartlyPaid status.
        Assert.Equal(("PartlyPaid", 50000m), ((string)voided["status"], (decimal)voided["due"]));
        Assert.Equal("Refunded", (string)(await client.Post($"{Url}/invoices/{invoice}/refund", new { reason = "trả lại" }).Data())["status"]);
        // After the refund, paid is back to 0 and nothing is due, while the invoiced 100000 is
        // kept.
        Assert.Equal((100000m, 0m, 0m, 0m), await Summary(client, reader));
    }

    [Fact]
    public async Task A_deposit_is_topped_up_held_released_spent_and_refunded()
    {
        var client = factory.Client();
        var reader = Guid.NewGuid();
        var deposit = $"{Url}/deposits/{reader}";
        await client.Post($"{deposit}/top-up", new { amount = 200000m }).Data();
        await client.Post($"{deposit}/hold", new { amount = 150000m }).Data();
        // 200000 − 150000 held leaves 50000 free, which is less than 60000.
        Assert.Equal("AmountExceedsDeposit", await client.Post($"{deposit}/hold", new { amount = 60000m }).Refusal());
        await client.Post($"{deposit}/release", new { amount = 50000m }).Data();
        // Releasing 50000 leaves 100000 held and 100000 free.
        Assert.Equal(100000m, (await Summary(client, reader)).free);

        var invoice = (string)(await client.Post($"{Url}/invoices", new { readerId = reader, kind = "fee", amount = 40000m }).Data())["id"];
        // Paid from the deposit, with no payment type.
        await client.Post($"{Url}/invoices/{invoice}/payments", new { amount = 40000m, useDeposit = true }).Data();
        await client.Post($"{deposit}/refund", new { amount = 60000m }).Data();
        // Free deposit: 100000 − 40000 spent − 60000 refunded = 0.
        Assert.Equal((40000m, 40000m, 0m, 0m), await Summary(client, reader));
        // Five entries are expected, matching the five deposit operations that succeeded; the
        // refused hold is not counted.
        Assert.Equal(5, (await client.GetAsync($"{deposit}/transactions").Data()).AsArray().Count);
    }

    [Fact]
    public async Task A_lent_copy_is_looked_up_for_a_loss()
    {
        var client = factory.Client();
        var reader = Guid.NewGuid();
        await client.Post("/v1/library-order/process/line-items", new
        {
            command = "borrow", customerId = reader.ToString(), variantCodes = await client.Copies("LOSS-1"), circulationPolicyId = await client.Policy()
        }).Data();
        var loss = await client.GetAsync($"{Url}/lookup-loan-loss?copyCode=LOSS-1&readerId={reader}").Data();
        // The price and title are the values the test expects for the copy that Copies created.
        Assert.Equal((100000m, "Record of LOSS-1"), ((decimal)loss["price"], (string)loss["title"]));
        Assert.Equal("LoanNotFound", await client.GetAsync($"{Url}/lookup-loan-loss?copyCode=LOSS-1&readerId={Guid.NewGuid()}").Refusal());
    }
}
