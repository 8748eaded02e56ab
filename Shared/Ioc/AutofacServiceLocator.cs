/*
 * Resolves services from an Autofac component context on request; a type that was never registered
 * makes Resolve throw instead of returning null.
 */
using global::Autofac;

namespace Oblatix.ManicTime.Shared.Ioc.Autofac
{
    public class AutofacServiceLocator : IServiceLocator
    {
        readonly IComponentContext _context;

        public AutofacServiceLocator(IComponentContext context)
        {
            _context = context;
        }

        public T GetInstance<T>()
        {
            return _context.Resolve<T>();
        }
    }
}
