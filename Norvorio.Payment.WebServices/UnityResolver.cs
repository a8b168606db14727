/*
 * Adapts a Unity container to Web API's dependency resolver. The root resolver is built in
 * WebApiConfig.Register, and each request scope gets a child container, so hierarchical-lifetime
 * objects live for that scope only. Resolution failures become null or an empty list, which Web
 * API reads as not registered and answers with its own default services.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Http.Dependencies;
using Unity;


namespace Norvorio.Payment.WebServices
{
    public class UnityResolver : IDependencyResolver
    {
        private readonly IUnityContainer _container;
        public UnityResolver(IUnityContainer container)
        {
            // A null container is rejected at construction, so every later call can use _container
            // without checks.
            if (container == null)
            {
                throw new ArgumentNullException("container");
            }
            _container = container;
        }

        public IDependencyScope BeginScope()
        {
            // The container WebApiConfig.UpdatePaymentService built for the current request's client, else this one.
            return new UnityResolver(((HttpContext.Current?.Items[typeof(UnityResolver)] as IUnityContainer) ?? _container).CreateChildContainer());
        }

        public void Dispose()
        {
            // For a scope resolver this disposes its child container, and with it the
            // hierarchical-lifetime instances that child created.
            _container.Dispose();
        }

        public object GetService(Type serviceType)
        {
            try
            {
                return _container.Resolve(serviceType);
            }
            catch (ResolutionFailedException)
            {
                // Only Unity resolution failures are turned into null; any other exception still
                // propagates.
                return null;
            }
        }

        public IEnumerable<object> GetServices(Type serviceType)
        {
            try
            {
                return _container.ResolveAll(serviceType);
            }
            catch (ResolutionFailedException)
            {
                return new List<object>();
            }
        }
    }
}
