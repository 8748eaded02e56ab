/*
 * Fetches an instance of a requested type from a service container.
 */
namespace Oblatix.ManicTime.Shared.Ioc
{
    public interface IServiceLocator
    {
        T GetInstance<T>();
    }
}
