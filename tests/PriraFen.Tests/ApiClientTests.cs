using PriraFen.Services;

namespace PriraFen.Tests;

/// <summary>
/// Joining the collection starts the server for this class too, even though its constructor takes
/// no fixture.
/// </summary>
[Collection("Launcher")]
public sealed class ApiClientTests
{
    [Fact]
    public async Task SignsInAndReadsTheServersAndTheirConfig()
    {
        using var api = new ApiClient();
        var auth = await api.LoginAsync("steve", "dranelor", "client-1");
        // The client token sent with the login comes back unchanged.
        Assert.Equal(("client-1", "Steve"), (auth.ClientToken, auth.SelectedProfile.Name));
        Assert.True(await api.ValidateAsync(auth.AccessToken));
        var server = Assert.Single(await api.GetServersAsync(auth.AccessToken));
        Assert.Equal(("dranelor", true), (server.Id, server.Online));
        var config = await api.GetConfigAsync(auth.AccessToken, server.Id);
        Assert.Equal(("DranelorCity", "127.0.0.1"), (config.Dir, config.ServerAddress));
    }

    [Fact]
    public async Task RefusalsShowTheServersMessage()
    {
        using var api = new ApiClient();
        // A refused request is expected to surface as InvalidOperationException carrying the
        // server's own message text: errorMessage for the login here, message for the config
        // below.
        var login = await Assert.ThrowsAsync<InvalidOperationException>(() => api.LoginAsync("steve", "wrong", "client"));
        Assert.Equal("Пользователь не найден или пароль неверен.", login.Message);
        // A token the server never issued makes validation return false instead of throwing.
        Assert.False(await api.ValidateAsync("never-issued"));
        var token = (await api.LoginAsync("steve", "dranelor", "client")).AccessToken;
        var config = await Assert.ThrowsAsync<InvalidOperationException>(() => api.GetConfigAsync(token, "nowhere"));
        Assert.Equal("Сервер «nowhere» не найден.", config.Message);
    }
}
