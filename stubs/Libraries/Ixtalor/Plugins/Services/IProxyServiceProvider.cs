// Stand-in for the maker's package Ixtalor.Plugins: the host's services handed to plug-ins.
namespace Ixtalor.Plugins.Services;

/// <summary>
/// A service provider the host hands to plug-ins, over the services it chose to share with them.
/// </summary>
public interface IProxyServiceProvider : IServiceProvider
{
}
