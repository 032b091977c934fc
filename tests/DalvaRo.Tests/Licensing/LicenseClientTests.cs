using System.Net;
using DalvaRo.Licensing;

namespace DalvaRo.Tests.Licensing;

public class LicenseClientTests
{
    [Fact]
    public async Task Installation_events_queue_in_the_vault_and_the_gate_stays_shut_while_the_service_refuses()
    {
        var vault = new MemoryVault();
        var service = new RefusingService(HttpStatusCode.ServiceUnavailable);
        using (var first = Licensing.Client(vault, service))
        {
            first.ConfigureInstallation(Licensing.Environment);
            await first.RecordInstallationAsync("installed", "3.0.0", DateTimeOffset.UtcNow.AddDays(-1), default);
            await first.RecordInstallationAsync("launched", "3.0.0", DateTimeOffset.UtcNow, default);
            await Assert.ThrowsAsync<ArgumentException>(() => first.RecordInstallationAsync("deleted", "3.0.0", DateTimeOffset.UtcNow, default));
            await Assert.ThrowsAsync<ArgumentException>(() => first.RecordInstallationAsync("updated", "three", DateTimeOffset.UtcNow, default));

            var refused = await Assert.ThrowsAsync<CommerceException>(() => first.EnsureAccessAsync(default));
            Assert.Equal(("refresh_required", 402), (refused.Code, refused.Status));
            Assert.Contains("Connect to the internet", refused.Message);
            Assert.False(first.CanUseDeviceMedia);
        }

        // The activation survives a round trip through the vault: same device key, same queue.
        using var again = Licensing.Client(vault, service);
        Assert.Equal(LicenseProtocol.DeviceId(vault.Activation.PrivateKey), again.Device);
        Assert.Equal(2, again.PendingInstallationEvents);
        Assert.True(again.HasInstallationHistory);
        Assert.Equal(["installed", "launched"], vault.Activation.Events!.Select(e => e.Kind));
        Assert.Equal([1L, 2L], vault.Activation.Events!.Select(e => e.Sequence));
        Assert.False(again.InstallationRegistered);
    }

    [Theory]
    [InlineData("unreachable", "refresh_required", "Connect to the internet and refresh")]
    [InlineData("no trial yet", "subscription_required", "Connect to the internet to verify this installation")]
    [InlineData("trial ended", "subscription_required", "Your seven-day trial has ended.")]
    public async Task EnsureAccess_refuses_with_the_reason(string situation, string code, string message)
    {
        var vault = new MemoryVault();
        if (situation == "trial ended")
        {
            var ended = DateTimeOffset.UtcNow.AddDays(-1).ToUnixTimeMilliseconds();
            vault.Write(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new CustomerActivation(LicenseProtocol.CreatePrivateKey(),
                null, null, null, null, 0, 0, null, new LicenseState(Plan: "trial", TrialEndsAt: ended, TrialStartedAt: ended - 7 * 86_400_000L),
                1, 1, []), CommerceJson.Options));
        }
        using var client = Licensing.Client(vault, new RefusingService(null));
        if (situation == "unreachable") client.ConfigureInstallation(Licensing.Environment);
        var error = await Assert.ThrowsAsync<CommerceException>(() => client.EnsureAccessAsync(default));
        Assert.Equal((code, 402), (error.Code, error.Status));
        Assert.StartsWith(message, error.Message);
    }

    const string Refusal = """{"error":"That code has expired.","code":"code_expired"}""";

    [Fact]
    public async Task Account_calls_surface_the_service_code_and_message()
    {
        var service = new RefusingService(HttpStatusCode.BadRequest, Refusal);
        var vault = Licensing.SignedIn();
        using var client = Licensing.Client(vault, service);
        Func<Task>[] calls =
        [
            () => client.RequestCodeAsync("someone@example.com", default),
            () => client.VerifyCodeAsync("challenge", "123456", false, default),
            () => client.BillingUrlAsync(false, "month", default),
            () => client.DeactivateAsync(default),
        ];
        foreach (var call in calls)
        {
            var error = await Assert.ThrowsAsync<CommerceException>(call);
            Assert.Equal(("code_expired", "That code has expired.", 400), (error.Code, error.Message, error.Status));
        }
        Assert.True(client.SignedIn);
        // Signed requests carry the device proof; the sign-in request does not.
        Assert.False(service.Requests[0].Headers.Contains("X-RenviTor-Proof"));
        Assert.Equal("Bearer", service.Requests[^1].Headers.Authorization?.Scheme);
        Assert.True(service.Requests[^1].Headers.Contains("X-RenviTor-Proof"));

        using var garbled = Licensing.Client(Licensing.SignedIn(), new RefusingService(HttpStatusCode.BadGateway, "<html>"));
        var unavailable = await Assert.ThrowsAsync<CommerceException>(() => garbled.OffersAsync(default));
        Assert.Equal(("service_unavailable", 502), (unavailable.Code, unavailable.Status));
        Assert.StartsWith("The account service could not complete", unavailable.Message);
    }

    [Fact]
    public async Task Sign_in_required_clears_the_stored_session()
    {
        var vault = Licensing.SignedIn();
        var service = new RefusingService(HttpStatusCode.Unauthorized, """{"error":"Sign in again.","code":"sign_in_required"}""");
        using var client = Licensing.Client(vault, service);
        var error = await Assert.ThrowsAsync<CommerceException>(() => client.BillingUrlAsync(true, "", default));
        Assert.Equal(("sign_in_required", "Sign in again."), (error.Code, error.Message));
        Assert.False(client.SignedIn);
        Assert.Null(vault.Activation.Session);

        // Signed out, an account call is refused before anything is sent.
        var local = await Assert.ThrowsAsync<CommerceException>(() => client.BillingUrlAsync(false, "year", default));
        Assert.Equal(("sign_in_required", 401), (local.Code, local.Status));
        Assert.Single(service.Requests);
        await Assert.ThrowsAsync<ArgumentException>(() => client.BillingUrlAsync(false, "week", default));
    }

    [Theory]
    [InlineData("https://checkout.stripe.com/c/pay/cs_live_1", false, true)]
    [InlineData("https://billing.stripe.com/p/session/live_1", true, true)]
    [InlineData("https://billing.stripe.com/p/session/live_1", false, false)]
    [InlineData("https://checkout.stripe.com/c/pay/cs_live_1", true, false)]
    [InlineData("http://checkout.stripe.com/c/pay/cs_live_1", false, false)]
    [InlineData("https://checkout.stripe.com:8443/c/pay", false, false)]
    [InlineData("https://user@checkout.stripe.com/c/pay", false, false)]
    [InlineData("https://checkout.stripe.com.example.com/c/pay", false, false)]
    [InlineData("/c/pay/cs_live_1", false, false)]
    public void ValidateBillingUrl_takes_only_the_two_stripe_hosts(string url, bool portal, bool accepted)
    {
        if (accepted) Assert.Equal(url, LicenseClient.ValidateBillingUrl(url, portal).AbsoluteUri);
        else Assert.Throws<InvalidDataException>(() => LicenseClient.ValidateBillingUrl(url, portal));
    }
}
