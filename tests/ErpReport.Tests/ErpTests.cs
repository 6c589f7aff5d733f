/*
 * Exercises the report endpoints end to end. Each test seeds rows into the shared database through
 * Sql under a fresh NewId code, posts to the running service with Post, and checks the JSON body
 * or the rows written back. Request fields travel as HTTP headers, except for the board ticket,
 * whose fields go in a JSON body. Failures put statusCode 210 in the body, with HTTP 200 when
 * nothing matched and 400 when a required field is absent.
 */
using System.Net;
using static ErpReport.Tests.Service;

namespace ErpReport.Tests;

public class ErpTests
{
    [Fact]
    public async Task SaleInfo_GivesTheRowsOfTheCompanyAndDates_AndOnlyTheShopsWhenGiven()
    {
        // A fresh company code keeps rows from earlier runs out of the date filter.
        var company = NewId("C");
        // Two bills fall inside the queried month, one at S1 and one at S2; the third, also at S1,
        // lies past its end and so checks the upper bound.
        foreach (var (date, bill, shop) in new[] { ("20261201", "B1", "S1"), ("20261215", "B2", "S2"), ("20270101", "B3", "S1") })
            Sql("erp", @"INSERT INTO sale_info VALUES ($1, $2, $3, $4, 'Shop', '01', 'ST1', 'Style', 'BK', 'Black', 'M', 'etc',
                         100, 90, 2, 180, $2 || '120000', '880', 'MAT', 'I', '18', 'SALE')", company, date, bill, shop);
        // A null shop leaves CD_SHOP out of the request, since Post skips null header values.
        Dictionary<string, string> Headers(string shop, string from, string to) =>
            new() { ["CD_COMPANY"] = company, ["CD_SHOP"] = shop, ["DT_FDATE"] = from, ["DT_TDATE"] = to };

        var all = (await Post("common/RALVARIX/SaleInfo", Headers(null, "20261201", "20261231"))).Body;
        // Without a shop, both in-range bills come back in this order, and the bill past the range
        // does not.
        Assert.Equal(["B1", "B2"], all.GetProperty("body").EnumerateArray().Select(r => r.GetProperty("CD_SALEBILL").GetString()));
        Assert.Equal(180m, all.GetProperty("body")[0].GetProperty("AM_ACSALE").GetDecimal());

        // Naming S2 narrows the same range to its single bill.
        var oneShop = (await Post("common/RALVARIX/SaleInfo", Headers("S2", "20261201", "20261231"))).Body;
        Assert.Equal(["B2"], oneShop.GetProperty("body").EnumerateArray().Select(r => r.GetProperty("CD_SALEBILL").GetString()));

        // An empty range is not an HTTP error: the status stays 200 while the body carries code
        // 210 and the no-data message.
        var none = await Post("common/RALVARIX/SaleInfo", Headers(null, "20250101", "20250131"));
        Assert.Equal(HttpStatusCode.OK, none.Status);
        Assert.Equal(210, none.Body.GetProperty("statusCode").GetInt32());
        Assert.Equal("조회된 자료가 없습니다. (No Such Data)", none.Body.GetProperty("statusMessage").GetString());
    }

    [Fact]
    public async Task SaleInfo_ReportsTheFirstMissingField()
    {
        // With only DT_TDATE sent, CD_COMPANY is the field the message names, and the status is
        // 400 rather than the 200 of an empty result.
        var missing = await Post("common/RALVARIX/SaleInfo", new() { ["DT_TDATE"] = "20261231" });
        Assert.Equal(HttpStatusCode.BadRequest, missing.Status);
        Assert.Equal(210, missing.Body.GetProperty("statusCode").GetInt32());
        Assert.Contains("CD_COMPANY", missing.Body.GetProperty("statusMessage").GetString());

        // Once company and start date are present, the end date is the field reported, and CD_SHOP
        // is not required.
        missing = await Post("common/RALVARIX/SaleInfo", new() { ["CD_COMPANY"] = "C01", ["DT_FDATE"] = "20261201" });
        Assert.Equal(HttpStatusCode.BadRequest, missing.Status);
        Assert.Contains("DT_TDATE", missing.Body.GetProperty("statusMessage").GetString());
    }

    [Fact]
    public async Task TagReceiveStyleInfo_GivesOneRowPerColourAndSize_KeepingAStyleWithoutMix()
    {
        // Both styles sit under the fixed company BYMIDO; only the second gets a mix row.
        var style = NewId("ST");
        var mixed = NewId("ST");
        Sql("erp", "INSERT INTO product_mst VALUES ('BYMIDO', 'D1', $1, 2, 'SUP1', 'KR'), ('BYMIDO', 'D1', $2, 2, 'SUP1', 'KR')", style, mixed);
        // The plain style has two colour/size rows at degree 2 and one at degree 3, which the
        // degree filter must drop.
        Sql("erp", @"INSERT INTO product_det VALUES ('BYMIDO', 'D1', $1, 2, 'BK', 'M', 10), ('BYMIDO', 'D1', $1, 2, 'WH', 'L', 5),
                                                    ('BYMIDO', 'D1', $1, 3, 'BK', 'S', 1), ('BYMIDO', 'D1', $2, 2, 'BK', 'M', 7)", style, mixed);
        // Each VALUES row becomes one style_view row, with its colour name built from the colour
        // code.
        Sql("erp", @"INSERT INTO style_view SELECT 'BYMIDO', 'D1', s, c, z, 'Style', c || ' colour', 'T1', 'Top', 15000, 'BC', 'B1', 'Brand',
                                                   '26', '2026', 'S', 'Spring'
                                              FROM (VALUES ($1, 'BK', 'M'), ($1, 'WH', 'L'), ($1, 'BK', 'S'), ($2, 'BK', 'M')) v(s, c, z)", style, mixed);
        Sql("erp", "INSERT INTO style_mix VALUES ('BYMIDO', 'D1', $1, 'Cotton 100%')", mixed);
        // Supplier and country rows are keyed by the fixed company, so they are inserted only when
        // absent, which keeps one copy across runs.
        Sql("erp", @"INSERT INTO supplier_mst SELECT 'BYMIDO', 'D1', 'SUP1', 'Supplier One' WHERE NOT EXISTS (SELECT FROM supplier_mst WHERE cd_company = 'BYMIDO');
                     INSERT INTO code_det SELECT 'BYMIDO', 'D1', 'OR', 'KR', 'Korea' WHERE NOT EXISTS (SELECT FROM code_det WHERE cd_company = 'BYMIDO')");
        // DS_DEGREE is fixed at 2, the degree of the rows that should come back.
        Dictionary<string, string> Headers(string company, string cd_style) => new() { ["CD_COMPANY"] = company, ["CD_STYLE"] = cd_style, ["DS_DEGREE"] = "2" };

        var rows = (await Post("common/tagReceiveStyleInfo", Headers("BYMIDO", style))).Body.GetProperty("body").EnumerateArray().ToList();
        // Only BK/M and WH/L are at degree 2, and ordering the pairs makes the check independent
        // of row order.
        Assert.Equal(["BK/M", "WH/L"], rows.Select(r => r.GetProperty("CD_COLOR").GetString() + "/" + r.GetProperty("CD_SIZE").GetString()).Order());
        Assert.All(rows, r =>
        {
            Assert.Equal("Supplier One", r.GetProperty("DS_SUPPLIER").GetString());
            Assert.Equal("Korea", r.GetProperty("DS_COUNTRY").GetString());
            // With no style_mix row, the field is present but null.
            Assert.Null(r.GetProperty("DS_MIX").GetString());
        });
        var mix = (await Post("common/tagReceiveStyleInfo", Headers("BYMIDO", mixed))).Body.GetProperty("body")[0];
        Assert.Equal("Cotton 100%", mix.GetProperty("DS_MIX").GetString());

        // The same style under another company finds nothing and yields code 210 with the
        // no-product message.
        var other = (await Post("common/tagReceiveStyleInfo", Headers("OTHER", style))).Body;
        Assert.Equal(210, other.GetProperty("statusCode").GetInt32());
        Assert.Equal("상품정보가 존재하지 않습니다.", other.GetProperty("statusMessage").GetString());
    }

    [Fact]
    public async Task AsBoard_WritesATicketUnderTheNextNumber()
    {
        var company = NewId("C");
        // The content has a line break and 5000 more characters, so a stored copy that is cut
        // short or loses the break fails the last comparison.
        var content = "첫 줄\n" + new string('가', 5000);
        foreach (var title in new[] { "first", "second" })
        {
            // Each post must answer 200 with statusMessage OK.
            var (status, body) = await Post("common/ASBOARD", json: System.Text.Json.JsonSerializer.Serialize(new { CD_COMPANY = company, DS_TITLE = title, CL_CONTENT = content }));
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal("OK", body.GetProperty("statusMessage").GetString());
        }

        // Joining detail, process and content rows on company and number gives one row per ticket
        // with all three parts.
        var tickets = Sql("galvilor", @"SELECT d.no_board, d.no_reference, d.ds_title, d.cd_board, p.dt_accept, c.cl_content
                                          FROM asboard_det d JOIN asboard_process p USING (cd_company, no_board) JOIN asboard_content c USING (cd_company, no_board)
                                         WHERE d.cd_company = $1 ORDER BY d.no_board", company);
        Assert.Equal(2, tickets.Count);
        // The two tickets get consecutive board numbers.
        Assert.Equal((int)tickets[0][0] + 1, (int)tickets[1][0]);
        // The first ticket's reference is its own number.
        Assert.Equal(tickets[0][0], tickets[0][1]);
        // The columns from the title onward must be the title, board code 'batch', today's date as
        // yyyyMMdd, and the unchanged content.
        Assert.Equal(["first", "batch", DateTime.Now.ToString("yyyyMMdd"), content], tickets[0][2..]);
    }
}
