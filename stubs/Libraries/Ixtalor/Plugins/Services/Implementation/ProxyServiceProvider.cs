// Stand-in for the maker's package Ixtalor.Plugins: the host's services handed to plug-ins.
using Microsoft.Extensions.DependencyInjection;

namespace Ixtalor.Plugins.Services.Implementation;

/// <summary>
/// A provider over a service collection, built on first use.
/// </summary>
public class ProxyServiceProvider : IProxyServiceProvider
{
    private readonly Lazy<ServiceProvider> _provider;

    /// <summary>
    /// Initializes a new instance of the <see cref="ProxyServiceProvider"/> class.
    /// </summary>
    /// <param name="services">Services shared with plug-ins.</param>
    public ProxyServiceProvider(IServiceCollection services)
    {
        _provider = new Lazy<ServiceProvider>(() => services.BuildServiceProvider());
    }

    /// <inheritdoc />
    public object? GetService(Type serviceType)
    {
        return _provider.Value.GetService(serviceType);
    }
}
