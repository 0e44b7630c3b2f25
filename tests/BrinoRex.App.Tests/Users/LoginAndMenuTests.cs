using BrinoRex.App.Components;
using BrinoRex.App.Host.Components.Pages;
using BrinoRex.Core.Identity;
using BrinoRex.Identity;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.App.Tests.Users;

public sealed class LoginAndMenuTests : IDisposable
{
    private readonly AppTestContext _context = new();

    [Fact]
    public void UserMenuShowsTheCurrentUserAndSignsOutToTheLoginPage()
    {
        var menu = _context.Render<SxUserMenu>(p => p.Add(m => m.ProfilePath, "/profile"));
        // With nobody signed in, the menu shows the guest label.
        Assert.Equal("Guest", menu.Find(".sx-user-menu-avatar").GetAttribute("aria-label"));

        _context.SignInNewUser("Ann Lee");
        // The menu follows a sign-in without being rendered again.
        menu.WaitForAssertion(() => Assert.Equal("Ann Lee", menu.Find(".sx-user-menu-avatar").GetAttribute("aria-label")));

        menu.Find(".sx-menu-button__trigger").Click();
        Assert.Contains("Ann Lee", menu.Find(".sx-user-menu-header").TextContent);
        // Sign-out is the last menu item.
        menu.FindAll(".sx-menu-item").Last().Click();

        Assert.Null(_context.Users().CurrentUser);
        Assert.False(_context.Services.GetRequiredService<ICurrentUser>().IsAuthenticated);
        Assert.EndsWith("/login", _context.Services.GetRequiredService<NavigationManager>().Uri);
    }

    [Fact]
    public void LoginListsProfilesRefusesAWrongPasswordAndSignsInWithTheRightOne()
    {
        _context.CreateUser("Ann");
        var bob = _context.CreateUser("Bob", "s3cret");
        var page = _context.Render<Login>();

        var items = page.FindAll(".sx-login-user-item");
        // Guest comes first, then profiles in the order they were created.
        Assert.Equal(new[] { "Guest", "Ann", "Bob" }, items.Select(i => i.QuerySelector(".sx-avatar")!.GetAttribute("aria-label")));

        // Index 2 is Bob, the only profile with a password.
        page.FindAll(".sx-login-user-item")[2].Click();
        page.Find(".sx-login-password input").Change("wrong");
        page.Find(".sx-login-actions .sx-button--primary").Click();
        // This context shows the login page's texts in Chinese. The check expects the
        // wrong-password message.
        Assert.Equal("密码错误", page.Find(".sx-login-error").TextContent.Trim());
        // A wrong password must not sign Bob in.
        Assert.NotEqual(bob.UserId, _context.Users().CurrentUser?.UserId);

        page.Find(".sx-login-password input").Change("s3cret");
        page.Find(".sx-login-actions .sx-button--primary").Click();
        page.WaitForAssertion(() => Assert.Equal(bob.UserId, _context.Services.GetRequiredService<ICurrentUser>().UserId));
        // A successful sign-in navigates to the site root.
        Assert.Equal("http://localhost/", _context.Services.GetRequiredService<NavigationManager>().Uri);
    }

    [Fact]
    public void LoginContinuesAsGuestAndCreatesAProfileInItsDialog()
    {
        var ann = _context.SignInNewUser("Ann");
        var page = _context.Render<Login>();

        // Buttons are picked by their label, not by position.
        page.FindAll(".sx-login-actions .sx-button").Single(b => b.TextContent.Contains("访客模式")).Click();
        page.WaitForAssertion(() => Assert.True(_context.Services.GetRequiredService<ICurrentUser>().IsInRole("guest")));
        // Guest mode signs in a separate guest user, not Ann.
        Assert.NotEqual(ann.UserId, _context.Users().CurrentUser!.UserId);

        page.FindAll(".sx-login-actions .sx-button").Single(b => b.TextContent.Contains("创建用户")).Click();
        page.Find(".sx-dialog input").Input("Cleo");
        page.FindAll(".sx-dialog .sx-button").Single(b => b.TextContent.Contains("新建本地用户")).Click();

        page.WaitForAssertion(() => Assert.Contains(page.FindAll(".sx-login-user-item"), i => i.TextContent.Contains("Cleo")));
        // A profile created from the dialog with no password has a null PasswordHash.
        Assert.Contains(_context.Users().GetAllUsersAsync().Result, u => u.DisplayName == "Cleo" && u.PasswordHash is null);
    }

    [Fact]
    public void IdentityServiceRaisesSignInAndSignOutAndKeepsOneCurrentUser()
    {
        var identity = _context.Services.GetRequiredService<IIdentityService>();
        var current = _context.Services.GetRequiredService<ICurrentUser>();
        // The identity service and ICurrentUser expose the same instance.
        Assert.Same(identity.CurrentUser, current);
        var events = new List<string>();
        identity.UserLoggedIn += user => events.Add("in:" + user.DisplayName);
        identity.UserLoggedOut += () => events.Add("out");
        current.Changed += () => events.Add("changed");

        var bob = _context.CreateUser("Bob", "pw");
        Assert.True(identity.LoginAsync(bob.UserId).Result);
        _context.Users().UpdateUserAsync(bob.UserId, u => u.DisplayName = "Bobby").Wait();
        identity.LogoutAsync().Wait();

        // Login raises "changed" before UserLoggedIn, the rename raises one "changed", and logout
        // raises "changed" before UserLoggedOut.
        Assert.Equal(new[] { "changed", "in:Bob", "changed", "changed", "out" }, events);
        // After logout there is no access token to return.
        Assert.Null(identity.GetAccessTokenAsync().Result);
    }

    public void Dispose() => _context.Dispose();
}
