/*
 * Engine kinds: the provider picks the Timer and CallBack caches directly, and any other value
 * falls through to connection-string detection.
 */
namespace ZENMETRA.DAL.Dependency.DTO
{
    
    public enum DependencyEngineType { ServiceBroker, Timer, CallBack }
    
}
