/*
 * Replaces Web API's default filter provider so that filter attributes get their dependencies
 * injected. It takes the filters the default provider finds for an action and lets the Unity
 * container fill their members before Web API runs them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using Unity;


namespace Norvorio.Payment.WebServices
{
    public class UnityFilterProvider : IFilterProvider
    {
        private readonly IUnityContainer _container;
        private readonly ActionDescriptorFilterProvider _defaultProvider = new ActionDescriptorFilterProvider();

        public UnityFilterProvider(IUnityContainer container)
        {
            _container = container;
        }

        public IEnumerable<FilterInfo> GetFilters(System.Web.Http.HttpConfiguration configuration, HttpActionDescriptor actionDescriptor)
        {
            var filters = _defaultProvider.GetFilters(configuration, actionDescriptor).ToList();

            foreach (var filter in filters)
            {
                // BuildUp injects into the existing instance instead of creating one; the runtime
                // type is passed so members declared on the concrete filter class are seen.
                _container.BuildUp(filter.Instance.GetType(), filter.Instance);
            }

            return filters;
        }
    }
}
