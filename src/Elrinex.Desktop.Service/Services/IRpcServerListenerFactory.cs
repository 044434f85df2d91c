/*
 * Creates the listener from which incoming connections are accepted.
 */
namespace Elrinex.Desktop.Service.Services;

public interface IRpcServerListenerFactory
{
    IRpcServerListener Create();
}
