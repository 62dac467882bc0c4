/*
 * Signs in against a CentreStub through LoginViewModel and AuthService. The form rejects empty
 * fields before any request and shows the centre's message for a wrong password. It signs in once
 * with the right one, setting the user, the school code and a token that later API calls use. A
 * token that expires produces a 401 that ends the session exactly once. Saved credentials let a
 * new Terminal on the same config sign in automatically until LogoutAsync clears them.
 */
using Business.Core;
using SolveRen.AnonTerminal.App.ViewModels;
using SolveRen.AnonTerminal.Core.Services.Auth;
using SolveRen.AnonTerminal.Core.Services.Http;
using SolveRen.AnonTerminal.Tests.Support;

namespace SolveRen.AnonTerminal.Tests.SignIn;

public class SignInTests
{
    [Fact]
    public async Task Login_form_checks_fields_shows_centre_message_and_signs_in()
    {
        await using var centre = await CentreStub.StartAsync();
        await using var t = new Terminal(centre.Config());
        var (api, auth) = (t.Get<ApiClient>(), t.Get<AuthService>());
        var succeeded = 0;
        // The callback counts successful sign-ins, which must happen only once.
        var vm = new LoginViewModel(auth, centre.Config(), () => succeeded++);

        vm.UserName = "kiosk1";
        // With the password still empty the form refuses locally, and the centre's output shows no
        // ClientLogin request.
        await vm.LoginCommand.ExecuteAsync(null);
        Assert.Equal("Kullanıcı adı ve şifre boş bırakılamaz", vm.ErrorMessage);
        Assert.DoesNotContain(centre.Output, l => l.Contains("ClientLogin"));

        vm.Password = "yanlis";
        await vm.LoginCommand.ExecuteAsync(null);
        Assert.Equal("Kullanıcı adı veya şifre hatalı", vm.ErrorMessage);
        Assert.False(auth.IsLoggedIn);

        vm.Password = "1234";
        await vm.LoginCommand.ExecuteAsync(null);
        Assert.Equal(1, succeeded);
        Assert.Equal(1, auth.CurrentUser!.Id);
        Assert.Equal("OKUL001", AppSettingLocal.SchoolCode);
        Assert.True((await api.GetAsync("sync/Sync-Classroom")).Success);
    }

    [Fact]
    public async Task A_401_for_an_expired_token_ends_the_session()
    {
        await using var centre = await CentreStub.StartAsync("--token-lifetime 1");
        await using var t = new Terminal(centre.Config());
        var (api, auth) = (t.Get<ApiClient>(), t.Get<AuthService>());
        Assert.True((await auth.LoginAsync("kiosk1", "1234")).Success);
        var expired = 0;
        auth.OnSessionExpired += () => expired++;

        // Keeps calling the API for up to about 5 s until a 401 from the short-lived token logs
        // the session out.
        for (var i = 0; i < 50 && auth.IsLoggedIn; i++)
        {
            await api.GetAsync("sync/Sync-Classroom");
            await Task.Delay(100);
        }

        Assert.Equal(1, expired);
        Assert.False(auth.IsLoggedIn);
    }

    [Fact]
    public async Task A_restart_signs_in_from_the_saved_credentials_until_logout()
    {
        await using var centre = await CentreStub.StartAsync();
        var config = centre.Config();
        // The first terminal signs in, which saves the credentials, and is disposed before the
        // restart.
        await using (var first = new Terminal(config))
            Assert.True((await first.Get<AuthService>().LoginAsync("sinif1", "1234")).Success);

        await using var restarted = new Terminal(config);
        var auth = restarted.Get<AuthService>();
        Assert.True(await auth.TryAutoLoginAsync());
        Assert.Equal("1,2", auth.CurrentUser!.ClassroomIds);

        // After logout a third terminal on the same config can no longer sign in automatically.
        await auth.LogoutAsync();
        Assert.False(auth.IsLoggedIn);
        await using var again = new Terminal(config);
        Assert.False(await again.Get<AuthService>().TryAutoLoginAsync());
    }
}
