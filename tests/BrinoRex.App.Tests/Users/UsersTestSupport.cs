using BrinoRex.Identity.Local;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.App.Tests.Users;

internal static class UsersTestSupport
{
    internal static ILocalUserService Users(this AppTestContext context) => context.Services.GetRequiredService<ILocalUserService>();

    /// <summary>Creates a local user (with a password when given) and returns it.</summary>
    internal static LocalUser CreateUser(this AppTestContext context, string name, string? password = null)
        => context.Users().CreateUserAsync(name, password).GetAwaiter().GetResult();

    /// <summary>Creates a local user without a password and signs it in.</summary>
    internal static LocalUser SignInNewUser(this AppTestContext context, string name)
    {
        var user = context.CreateUser(name);
        Assert.True(context.Users().SignInAsync(user.UserId).GetAwaiter().GetResult());
        return user;
    }
}
