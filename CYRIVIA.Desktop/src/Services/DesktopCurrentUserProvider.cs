using CYRIVIA.Infrastructure.Identity;
using Microsoft.Extensions.DependencyInjection;

namespace CYRIVIA.Desktop.Services;

/// <summary>
/// The signed-in desktop user, read from IAuthService at each call, for the operation log.
/// </summary>
public class DesktopCurrentUserProvider : ICurrentUserProvider
{
    private readonly IServiceProvider _services;

    public DesktopCurrentUserProvider(IServiceProvider services)
    {
        _services = services;
    }

    private IAuthService? Auth => _services.GetService<IAuthService>();

    public int? UserId => Auth?.CurrentUser?.Id;

    public string? Username => Auth?.CurrentUser?.Username;

    public string? Source => "DESKTOP";
}
