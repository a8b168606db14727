/*
 * Base validation attribute that decides, for each client key and field name, whether a rule
 * should run, by asking a newly built client validation service. Subclasses pass their field name
 * to the constructor and call ClientShouldEvaluate from IsValid.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Norvorio.Payment;
using Norvorio.Payment.Repositories;
using Norvorio.Payment.Repositories.Entities;
using Norvorio.Payment.Services;

namespace Norvorio.Payment.WebServices.Attributes
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter)]
    public class ClientRuleValidationAttribute : ValidationAttribute
    {
        public string FieldValidationName { get; }

        public ClientRuleValidationAttribute(string fieldValidationName)
        {
            FieldValidationName = fieldValidationName;
        }

        protected bool ClientShouldEvaluate(string saleClientKey)
        {
            try
            {
                // With no client key there is nothing to look up, so the rule applies.
                if (string.IsNullOrWhiteSpace(saleClientKey))
                {
                    return true;
                }

                var service = new ClientValidationService(new ClientValidationRepository());

                return service.ShouldEvaluate(saleClientKey, FieldValidationName);
            }
            catch (Exception)
            {
                // Any failure during the lookup also means the rule applies.
                return true;
            }
        }
    }
}
