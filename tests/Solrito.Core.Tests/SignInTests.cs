using System.Text.Json.Nodes;
using Solrito.Core;

namespace Solrito.Core.Tests;

public class SignInTests
{
    [Fact]
    public async Task SignInThroughTheBrowserCancelAndSignOut()
    {
        await using var site = await StandIn.Start();
        var state = site.App();
        // A sign-in left waiting in the browser is cancelled from the app.
        var cancelled = state.Login();
        Assert.StartsWith(ApiClient.Site("/desktop/authorize/").ToString(), (await site.Page()).ToString());
        state.CancelLogin();
        await cancelled;
        Assert.Equal(("Sign-in cancelled.", null, false), (state.Error, state.Account, state.Busy));

        await site.SignIn(state);
        Assert.Equal(("writer@example.com", null, false), (state.Account?.Email, state.Error, state.Busy));
        Assert.NotNull(site.Secrets.Read("session"));
        // The wait is over, so a second callback is ignored.
        Assert.False(state.HandleUrl(new Uri("solrito://auth/callback?code=a&state=b")));

        await state.Logout();
        Assert.Null(state.Account);
        Assert.Null(site.Secrets.Read("session"));
    }

    [Fact]
    public async Task ExpiredTokenIsRefreshedAndA401SignsOut()
    {
        await using var site = await StandIn.Start();
        var state = await site.SignedIn(credits: null);
        var first = site.Secrets.Read("session");
        // Past the token's hour the client refreshes it first, and the account stays.
        site.Now += TimeSpan.FromHours(2);
        await state.RefreshAccount();
        Assert.Equal(("writer@example.com", null), (state.Account?.Email, state.Error));
        Assert.NotEqual(first, site.Secrets.Read("session"));

        // The session ended elsewhere: the next call is refused and signs this app out.
        state.EditorChanged(new RichDocument("A draft of mine."));
        await new ApiClient(site.Secrets, site.Handler, () => site.Now).Request<EmptyResponse>("/auth/logout", HttpMethod.Post, new JsonObject());
        await state.RefreshAccount();
        Assert.Equal(("Sign in to Solrito again.", null, true), (state.Error, state.Account, state.Expanded));
        Assert.Null(site.Secrets.Read("session"));
        // The draft is put away with the account, and comes back when it signs in again.
        Assert.Equal("", state.Input.Text);
        await site.SignIn(state);
        Assert.Equal("A draft of mine.", state.Input.Text);
    }
}
