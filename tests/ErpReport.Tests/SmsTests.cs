/*
 * Covers the SMS endpoints and the request checks shared by the controllers. Company creates a
 * company with its send-number check flag and SMS use flag; the tests read the flag back, match
 * callback numbers against sms_confirm rows, and probe the API key and blocked-path checks.
 */
using System.Net;
using static ErpReport.Tests.Service;

namespace ErpReport.Tests;

public class SmsTests
{
    /// <summary>
    /// Each call makes a new company, so its flags never collide with those of earlier runs.
    /// </summary>
    static string Company(string sendTelCheck, string smsUse)
    {
        var company = NewId("C");
        Sql("ussoft", "INSERT INTO company_mst VALUES ($1, $2, $3)", company, sendTelCheck, smsUse);
        return company;
    }

    [Fact]
    public async Task SmsTelSendCheck_ReadsTheFlagOfTheRouteValueOrElseTheHeader()
    {
        var checking = Company("Y", "Y");
        var notChecking = Company("N", "Y");

        Assert.Equal("Y", (await Post($"sms/smsTelSendCheck/{checking}")).Body.GetString());
        Assert.Equal("Y", (await Post("sms/smsTelSendCheck", new() { ["CD_COMPANY"] = checking })).Body.GetString());
        // The route value wins over the header: the route names the non-checking company, so the
        // answer is N.
        Assert.Equal("N", (await Post($"sms/smsTelSendCheck/{notChecking}", new() { ["CD_COMPANY"] = checking })).Body.GetString());
        // An unknown company answers N rather than an error.
        Assert.Equal("N", (await Post("sms/smsTelSendCheck/UNKNOWN")).Body.GetString());
    }

    [Fact]
    public async Task SmsConfirm_GivesEachResultCode()
    {
        var noSms = Company("Y", "N");
        var notChecking = Company("N", "Y");
        var checking = Company("Y", "Y");
        // These are the confirm rows for the checking company: S1 with type 1, a catch-all *ALL
        // with type 3, and S2 with type 1 but flag N.
        Sql("ubob3_msg_tot", "INSERT INTO sms_confirm VALUES ($1, 'S1', '1', '021234567', 'Y'), ($1, '*ALL', '3', '0299998888', 'Y'), ($1, 'S2', '1', '0311112222', 'N')", checking);

        async Task<string> Confirm(string company, string shop, string tpConfirm, string callback) =>
            (await Post("sms/smsConfirm", new() { ["CD_COMPANY"] = company, ["CD_SHOP"] = shop, ["TP_CONFIRM"] = tpConfirm, ["TEL_CALLBACK"] = callback }))
                .Body.GetProperty("reslutCode").GetString();

        // SMS use N gives N, and a company that does not check its number gets Y2 even though it
        // has no confirm rows.
        Assert.Equal("N", await Confirm(noSms, "S1", "1", "021234567"));
        Assert.Equal("Y2", await Confirm(notChecking, "S1", "1", "021234567"));
        // Dashes in the callback are ignored, so 02-123-4567 matches S1's 021234567.
        Assert.Equal("Y1", await Confirm(checking, "S1", "1", "02-123-4567"));
        Assert.Equal("N1", await Confirm(checking, "S9", "1", "021234567"));
        // An unknown shop misses with either type unless the number is the catch-all's;
        // 02-9999-8888 then matches 0299998888.
        Assert.Equal("N1", await Confirm(checking, "S9", "2", "021234567"));
        Assert.Equal("Y1", await Confirm(checking, "S9", "2", "02-9999-8888"));
        // A matching number whose row is flagged N still gives N1.
        Assert.Equal("N1", await Confirm(checking, "S2", "1", "0311112222"));
    }

    [Theory]
    [InlineData("sms/smsConfirm")]
    [InlineData("common/ASBOARD")]
    [InlineData("chatbot/userlist")]
    public async Task EveryController_RefusesAMissingOrWrongApiKey(string path)
    {
        // A null value removes the default key, since TryAdd keeps the null and Post skips it;
        // both an absent key and a wrong key must give 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Post(path, new() { ["API_KEY"] = null })).Status);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Post(path, new() { ["API_KEY"] = "WRONG" })).Status);
    }

    [Fact]
    public async Task APathListedInFilterPreventApis_IsForbidden()
    {
        // As the test name states, this route is on the prevented list, so it answers 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await Post("sms/smsTelSendCheck/BLOCKED")).Status);
    }
}
