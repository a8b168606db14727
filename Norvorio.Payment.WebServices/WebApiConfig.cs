/*
 * Builds the dependency setup in two places. Register runs once at start and sets JSON output, a
 * root Unity container, the Unity-backed filter provider, AutoMapper maps and routes.
 * UpdatePaymentService runs at the start of each request and builds a new container whose
 * IPaymentService implementation is chosen from the calling client's stored configuration, falling
 * back to the app setting. Apart from that choice, both register the same types. The request
 * container goes into HttpContext.Items, where UnityResolver.BeginScope reads it and
 * WebApiApplication disposes it at request end; the root container serves when none is stored.
 */
using System.Configuration;
using System.Linq;
using System.Net.Http.Formatting;
using System.Web;
using System.Web.Http;
using System.Web.Http.Filters;
using AutoMapper;
using Unity;
using Unity.Lifetime;
using Newtonsoft.Json.Serialization;
using Norvorio.Payment.Logs.Repositories;
using Norvorio.Payment.Logs.Services;
using Norvorio.Payment.Repositories;
using Norvorio.Payment.Repositories.Entities;
using Norvorio.Payment.Repositories.Interfaces;
using Norvorio.Payment.Services;
using Norvorio.Payment.Services.MercadoPago;
using Norvorio.Payment.Services.PicPay;
using Norvorio.Payment.Services.Interfaces;
using Norvorio.Payment.WebServices.Models;

namespace Norvorio.Payment.WebServices
{
    public static class WebApiConfig
    {
        public static void Register(HttpConfiguration config)
        {
            // Every JSON response is indented and uses camelCase names, so a property
            // TransactionId is written as transactionId.
            config.Formatters.JsonFormatter.SerializerSettings.Formatting = Newtonsoft.Json.Formatting.Indented;
            config.Formatters.JsonFormatter.SerializerSettings.ContractResolver = new CamelCasePropertyNamesContractResolver();

            // Root container: the resolver falls back to it when no request container is stored,
            // and UnityFilterProvider always builds up filters from it, even when a request
            // container exists.
            UnityContainer container = new UnityContainer();

            // HierarchicalLifetimeManager keeps one instance per container, so each child
            // container made by BeginScope gets its own instance, disposed with that child.
            container.RegisterType<IUserRepository, UserRepository>(new HierarchicalLifetimeManager());
            container.RegisterType<IUserService, UserService>(new HierarchicalLifetimeManager());

            container.RegisterType<IAddressRepository, AddressRepository>(new HierarchicalLifetimeManager());
            container.RegisterType<IAddressService, AddressService>(new HierarchicalLifetimeManager());

            container.RegisterType<IPaymentRepository, PaymentRepository>(new HierarchicalLifetimeManager());

            // A missing setting is treated as the empty string, which lands in the default case.
            var integrationMode = ConfigurationManager.AppSettings["integrationMode"] ?? string.Empty;

            // Matching here is case-sensitive, while UpdatePaymentService lowercases first; for
            // example "PicPay" selects PaymentService here but PicPayService there.
            switch (integrationMode)
            {
                case "getnet":
                    container.RegisterType<IPaymentService, GetnetService>(new HierarchicalLifetimeManager());
                    break;
                case "mundipagg":
                    container.RegisterType<IPaymentService, MundiPaggService>(new HierarchicalLifetimeManager());
                    break;
                case "stone":
                    container.RegisterType<IPaymentService, PaymentService>(new HierarchicalLifetimeManager());
                    break;
                case "cielo":
                    container.RegisterType<IPaymentService, CieloService>(new HierarchicalLifetimeManager());
                    break;
                case "mercadopago":
                    container.RegisterType<IPaymentService, MercadoPagoService>(new HierarchicalLifetimeManager());
                    break;
                case "picpay":
                    container.RegisterType<IPaymentService, PicPayService>(new HierarchicalLifetimeManager());
                    break;
                // Any unrecognised or empty mode gets PaymentService, the same class as "stone".
                default:
                    container.RegisterType<IPaymentService, PaymentService>(new HierarchicalLifetimeManager());
                    break;
            }

            container.RegisterType<IPaymentInformationRepository, PaymentInformationRepository>(new HierarchicalLifetimeManager());
            container.RegisterType<IPaymentInformationService, PaymentInformationService>(new HierarchicalLifetimeManager());

            container.RegisterType<ILogRepository, LogRepository>(new HierarchicalLifetimeManager());
            container.RegisterType<ILogService, DatabaseLogger>(new HierarchicalLifetimeManager());

            container.RegisterType<ISaleConfigurationRepository, SaleConfigurationRepository>(new HierarchicalLifetimeManager());
            container.RegisterType<ISaleClientRepository, SaleClientRepository>(new HierarchicalLifetimeManager());

            // The global resolver holds the root container; for each request its BeginScope
            // switches to the request container when one is stored.
            config.DependencyResolver = new UnityResolver(container);

            // Single throws unless exactly one ActionDescriptorFilterProvider is registered; after
            // the swap below none remains, so Register must run only once per configuration.
            var defaultFilterProvider = (config.Services.GetFilterProviders().ToList())
                .Single(i => i is ActionDescriptorFilterProvider);

            // The default provider is removed because UnityFilterProvider already returns its
            // results; keeping both would return each filter twice.
            config.Services.Remove(typeof(IFilterProvider), defaultFilterProvider);
            config.Services.Add(typeof(IFilterProvider), new UnityFilterProvider(container));

            // Sets the static AutoMapper configuration for the whole process; ReverseMap also
            // registers the model-to-entity direction of each pair.
            Mapper.Initialize(expression =>
            {
                expression.CreateMap<Norvorio.Payment.Repositories.Entities.User, Norvorio.Payment.WebServices.Models.UserModel>()
                    .ReverseMap();

                expression.CreateMap<Norvorio.Payment.Repositories.Entities.Address, Norvorio.Payment.WebServices.Models.AddressModel>()
                    .ReverseMap();

                expression.CreateMap<Norvorio.Payment.Services.Entities.PaymentTransaction, Norvorio.Payment.WebServices.Models.PaymentModel>()
                    .ReverseMap();
                
                expression.CreateMap<Norvorio.Payment.Repositories.Entities.Transaction, Norvorio.Payment.WebServices.Models.TransactionModel>()
                    .ReverseMap();
                
                expression.CreateMap<Norvorio.Payment.Repositories.Entities.Transaction, Norvorio.Payment.WebServices.Models.InstantPaymentResponse>()
                    .ReverseMap();

                expression.CreateMap<Norvorio.Payment.Repositories.Entities.CompleteTransaction, Norvorio.Payment.WebServices.Models.InstantPaymentResponse>()
                    .ReverseMap();

                expression.CreateMap<Norvorio.Payment.Services.Entities.TransactionNotification, Norvorio.Payment.WebServices.Models.NotificationModel>()
                    .ReverseMap();

                expression.CreateMap<Norvorio.Payment.Services.Entities.CreditCardTransactionNotification, Norvorio.Payment.WebServices.Models.CreditCardNotificationModel>()
                    .ReverseMap();

                expression.CreateMap<Norvorio.Payment.Services.Entities.SafetypayTransaction, Norvorio.Payment.WebServices.Models.SafetypayModel>()
                .ReverseMap(); ;

                // Maps ValidationReturn onto its own type, so Mapper.Map can copy members between
                // two instances of it.
                expression.CreateMap<Norvorio.Payment.Services.Cielo.Cielo.ValidationReturn, Norvorio.Payment.Services.Cielo.Cielo.ValidationReturn>();
            });

            // Attribute routes are registered before the convention route, so they are tried first
            // when a request is matched.
            config.MapHttpAttributeRoutes();

            // Convention route: a request to api/{name}/5 selects the controller class
            // {name}Controller with id 5, and the id segment may be left off.
            config.Routes.MapHttpRoute(
                name: "DefaultApi",
                routeTemplate: "api/{controller}/{id}",
                defaults: new { id = RouteParameter.Optional }
            );
        }

        public static void UpdatePaymentService(HttpConfiguration config)
        {
            SalesConfiguration saleConfiguration = null;
            // NameValueCollection.GetValues returns null for an absent header, so paymentClient is
            // null then; if the header repeats, only its first value is used.
            var paymentClient = HttpContext.Current.Request.Headers.GetValues("Norvorio-Payment-Client")?[0];

            // Any failure while reading the configuration is swallowed, which leaves
            // saleConfiguration null so the app setting decides the mode.
            try
            {
                if (!string.IsNullOrEmpty(paymentClient))
                {
                    // Created with new, because this request's container is only built further
                    // down.
                    var saleConfigurationRepository = new SaleConfigurationRepository();
                    saleConfiguration = saleConfigurationRepository.GetConfiguration(paymentClient);
                }
            }
            catch { }

            // Built from scratch, not as a child of the root, so its registrations depend only on
            // this client's mode.
            UnityContainer container = new UnityContainer();

            container.RegisterType<IUserRepository, UserRepository>(new HierarchicalLifetimeManager());
            container.RegisterType<IUserService, UserService>(new HierarchicalLifetimeManager());

            container.RegisterType<IAddressRepository, AddressRepository>(new HierarchicalLifetimeManager());
            container.RegisterType<IAddressService, AddressService>(new HierarchicalLifetimeManager());

            container.RegisterType<IPaymentRepository, PaymentRepository>(new HierarchicalLifetimeManager());

            string integrationMode = null;

            if (saleConfiguration != null)
            {
                // The mode is the text before the first '|' in Description; for example
                // "Cielo|abc" gives "Cielo", and a Description without '|' is used whole. A null
                // Description throws here, outside the try.
                integrationMode = saleConfiguration.Description.Split('|').FirstOrDefault();
            }

            // The app setting is used only when no configuration was found; an empty first segment
            // is not null, so it stays empty and reaches the default case.
            integrationMode = integrationMode ?? ConfigurationManager.AppSettings["integrationMode"] ?? string.Empty;

            // Lowercasing lets "Cielo" from the configuration match the "cielo" case; ToLower uses
            // the current culture.
            switch (integrationMode.ToLower())
            {
                case "getnet":
                    container.RegisterType<IPaymentService, GetnetService>(new HierarchicalLifetimeManager());
                    break;
                case "mundipagg":
                    container.RegisterType<IPaymentService, MundiPaggService>(new HierarchicalLifetimeManager());
                    break;
                case "stone":
                    container.RegisterType<IPaymentService, PaymentService>(new HierarchicalLifetimeManager());
                    break;
                case "cielo":
                    container.RegisterType<IPaymentService, CieloService>(new HierarchicalLifetimeManager());
                    break;
                case "mercadopago":
                    container.RegisterType<IPaymentService, MercadoPagoService>(new HierarchicalLifetimeManager());
                    break;
                case "picpay":
                    container.RegisterType<IPaymentService, PicPayService>(new HierarchicalLifetimeManager());
                    break;
                default:
                    container.RegisterType<IPaymentService, PaymentService>(new HierarchicalLifetimeManager());
                    break;
            }

            container.RegisterType<IPaymentInformationRepository, PaymentInformationRepository>(new HierarchicalLifetimeManager());
            container.RegisterType<IPaymentInformationService, PaymentInformationService>(new HierarchicalLifetimeManager());

            container.RegisterType<ILogRepository, LogRepository>(new HierarchicalLifetimeManager());
            container.RegisterType<ILogService, DatabaseLogger>(new HierarchicalLifetimeManager());

            container.RegisterType<ISaleConfigurationRepository, SaleConfigurationRepository>(new HierarchicalLifetimeManager());
            container.RegisterType<ISaleClientRepository, SaleClientRepository>(new HierarchicalLifetimeManager());

            // Kept with this request alone (UnityResolver.BeginScope takes it up), not in the shared configuration,
            // so concurrent requests of other clients keep their own payment service.
            HttpContext.Current.Items[typeof(UnityResolver)] = container;
        }
    }
}
