/*
 * Checks how a stream link maps to a provider account and how that account's connection limit is
 * judged. AccountFor reads the username, password and port from a link. CheckFullAsync returns
 * null when one more stream may start. When the account is full, it returns a pair of open streams
 * and limit.
 */
using Xunit;

namespace DalleRia.Tests;

public sealed class ProviderConnectionsTests
{
    [Fact]
    public void AccountForReadsBothLinkFormsOfOneAccount()
    {
        var live = ProviderConnections.AccountFor(new Uri("http://tv.example:8080/live/anna/pw/101.ts"));
        var plain = ProviderConnections.AccountFor(new Uri("http://TV.example:8080/anna/pw/202"));
        // Host case, the /live/ prefix and the file extension leave the key unchanged, but a
        // different password changes it. A link without the user and password path segments yields
        // null.
        Assert.Equal(live!.Key, plain!.Key);
        Assert.Equal(("anna", "pw", 8080), (live.Username, live.Password, live.Port));
        Assert.NotEqual(live.Key, ProviderConnections.AccountFor(new Uri("http://tv.example:8080/anna/other/202"))!.Key);
        Assert.Null(ProviderConnections.AccountFor(new Uri("http://tv.example/channel/101.m3u8")));
    }

    [Fact]
    public async Task CheckFullAsyncCountsOpenStreamsAndRecentStarts()
    {
        await using var provider = await FakeProvider.StartAsync();
        provider.MaxConnections = 2;
        var account = ProviderConnections.AccountFor(new Uri(provider.Link("check", "hold")))!;
        // With no stream open, one recent start against a limit of 2 still leaves room.
        Assert.Null(await ProviderConnections.CheckFullAsync(account, "TestAgent", 1));

        using var client = new HttpClient();
        using var open = await client.GetAsync(provider.Link("check", "hold"), HttpCompletionOption.ResponseHeadersRead);
        Assert.Null(await ProviderConnections.CheckFullAsync(account, "TestAgent", 0));
        // One open stream plus one recent start reaches the limit of 2, so the result reports one
        // open of two. Without the recent start, the same open stream alone stays below the limit.
        Assert.Equal((1, 2), await ProviderConnections.CheckFullAsync(account, "TestAgent", 1));

        provider.MaxConnections = 0; // no limit
        Assert.Null(await ProviderConnections.CheckFullAsync(account, "TestAgent", 5));
    }

    [Fact]
    public async Task CheckFullAsyncLetsRecordingsStartWhenTheApiIsDown()
    {
        string address;
        // The provider is disposed before the check, so its address refuses connections.
        // CheckFullAsync must then return null, so an unreachable account API never holds a
        // recording back.
        await using (var provider = await FakeProvider.StartAsync()) address = provider.Address;
        var account = ProviderConnections.AccountFor(new Uri(address + "/live/gone/pw/1.ts"))!;
        Assert.Null(await ProviderConnections.CheckFullAsync(account, "TestAgent", 10));
    }
}
