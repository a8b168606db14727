using System.ComponentModel;

namespace Norvorio.Payment.Logs.Entities.Enums
{
    /// <summary>
    /// Representa as camadas do sistema que geraram registro de log, servindo como base para filtragem.
    /// </summary>
    public enum Layers
    {
        /// <summary>
        /// Representa a camada referente aos registros de log na manipulação do conceito de Cliente no módulo de Domínio
        /// </summary>
        [Description("Usuários")]
        Users = 1,

        /// <summary>
        /// Representa a camada referente aos registros de log na manipulação do conceito de Endereços no módulo de Domínio
        /// </summary>
        [Description("Endereços")]
        Addresses = 2,

        /// <summary>
        /// Representa a camada referente aos registros de log na manipulação do conceito de Transações no módulo de Domínio
        /// </summary>
        [Description("Transações")]
        Transactions = 3,

        /// <summary>
        /// Representa a camada de aplicação Administrativa
        /// </summary>
        [Description("Ferramenta Administrativa")]
        AdministrativeTool = 4,

        /// <summary>
        /// Representa a camada de aplicação para as operações de One-Click Buy (Compra em um Clique)
        /// </summary>
        [Description("Operação One-Click Buy")]
        InstantBuyOperation = 5,

        // Layers named by the callers, numbered on from 6.
        AntiCorruption, Business, BusinessLogic, Controller, Data, External, ExternalCommunication, ExternalWs, Google, INTEGRATION,
        ML, PL, Rest, Service, Services, Unknow, WEBSERVICES, Web, WebService, Webservice
    }

}
