/*
 * Asynchronously returns the hydrated active server profile, which may be null.
 */
using BrinoRex.Identity.ServerProfile;

namespace BrinoRex.App;

public interface IBrinoRexServerProfileBootstrapper
{
    Task<ServerProfile?> GetHydratedActiveProfileAsync();
}
