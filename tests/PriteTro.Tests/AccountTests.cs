/*
 * Checks CloudApi sign-in, token refresh, sign-out and refusals against a running test cloud. Each
 * test keeps the refresh token in a MemoryStore, so the store's Token shows when the client has
 * rotated it or cleared it.
 */
using CloudStub;

namespace PriteTro.Tests;

public sealed class AccountTests
{
    [Fact]
    public async Task SignInRefreshesAnExpiredTokenAndSignsOut()
    {
        await using var stand = await Stand.Start();
        var store = new Stand.MemoryStore();
        var api = new CloudApi(stand.Url.ToString(), store);

        await api.Login(Cloud.SeedPhone, Cloud.SeedPassword, "test", default);
        Assert.True(api.SignedIn);
        Assert.Equal(stand.Seed, await api.AccountId(default));
        var first = store.Token;

        // After ExpireAccess, Space can succeed only by refreshing, so the stored token must
        // change from the one saved at login.
        stand.Cloud.ExpireAccess();
        Assert.True((await api.Space(default)).Limit > 0);
        Assert.NotEqual(first, store.Token);

        await api.SignOut(default);
        Assert.False(api.SignedIn);

        var wrong = await Assert.ThrowsAsync<ApiException>(() => api.Login(Cloud.SeedEmail, "nope", "test", default));
        Assert.Equal(401, wrong.Status);
    }

    [Fact]
    public async Task ARefusedRefreshEndsTheSession()
    {
        await using var stand = await Stand.Start();
        var store = new Stand.MemoryStore();
        var api = new CloudApi(stand.Url.ToString(), store);
        await api.Login(Cloud.SeedEmail, Cloud.SeedPassword, "test", default);

        // Another computer signing out leaves this session alone.
        await (await stand.SignIn()).SignOut(default);
        stand.Cloud.ExpireAccess();
        await api.Space(default);

        // An unknown stored refresh token makes the next refresh fail, which must surface as 401
        // and end the session.
        store.Rotated("spent");
        stand.Cloud.ExpireAccess();
        Assert.Equal(401, (await Assert.ThrowsAsync<ApiException>(() => api.Space(default))).Status);
        Assert.False(api.SignedIn);
    }
}
