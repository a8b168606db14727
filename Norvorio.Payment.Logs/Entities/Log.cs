using Norvorio.Payment.Logs.Entities.Enums;
using Norvorio.Payment.DataAccess;
using System;

namespace Norvorio.Payment.Logs.Entities
{
    /// <summary>
    /// Entidade para representar registro de logs de operações referentes às camadas de domínio (Domínio e Aplicação)
    /// </summary>
    public class Log
    {
        /// <summary>
        /// Construtor para uso da camada de repositório ao popular entidade proveniente do banco de dados
        /// </summary>
        public Log() { }

        /// <summary>
        /// Construtor privado para facilitar a construção do objeto usando método fábrica estático
        /// </summary>
        private Log(string info, string details, Layers layer, Categories category, string contextId)
        {
            // Used only by the static factories, so each log's category is fixed by the factory
            // chosen.
            this.InformativeMessage = info;
            this.Details = details;
            this.Layer = layer;
            this.Category = category;
            this.ContextId = contextId;
        }

        /// <summary>
        /// Identificador da entrada de log na tabela COMMON.LOG
        /// </summary>
        [AutoMapField(FieldName = "LOGID")]
        public long Id { get; internal set; }

        /// <summary>
        /// Identificador de transação que agrega vários registros de log
        /// </summary>
        [AutoMapField(FieldName = "CONTEXTID")]
        public string ContextId { get; protected internal set; }

        /// <summary>
        /// Mensagem informativa do registro, obrigatória e deverá ser sucinta
        /// </summary>
        [AutoMapField(FieldName = "MESSAGE")]
        public string InformativeMessage { get; internal set; }

        /// <summary>
        /// Detalhes do registro de log, como stack de exceção, observações textuais
        /// </summary>
        [AutoMapField(FieldName = "DETAILS")]
        public string Details { get; internal set; }

        /// <summary>
        /// Camada onde ocorreu o registro de log
        /// </summary>
        [AutoMapField(FieldName = "LAYERID")]
        public Layers Layer { get; internal set; }

        /// <summary>
        /// Categoria do registro de log informado, que será persistido em COMMON.LOG (DBGPRCLOGCAT).
        /// Observação: Tal combinação de referência foi resolvida devido ao registro em tabela única, sendo a camada em linha específica.
        /// </summary>
        [AutoMapField(FieldName = "CATEGORYID")]
        public Categories Category { get; internal set; }

        /// <summary>
        /// Data e hora do registro de log
        /// </summary>
        [AutoMapField(FieldName = "REGDATE")]
        public DateTime RegistrationDate { get; internal set; }

        /// <summary>
        /// Fábrica para criar objeto Log, direcionando para logs de informação
        /// </summary>
        /// <param name="info">Mensagem informativa do registro, obrigatória e deverá ser sucinta</param>
        /// <param name="details">Detalhes do registro de log, como stack de exceção, observações textuais</param>
        /// <param name="layer">Camada onde ocorreu o registro de log</param>
        /// <param name="contextId">Identificador de transação que agrega vários registros de log</param>
        /// <returns></returns>
        public static Log CreateInformationLog(string info, string details = null, Layers layer = Layers.Unknow, string contextId = null)
        {
            return new Log(info, details, layer, Categories.Information, contextId);
        }

        /// <summary>
        /// Fábrica para criar objeto Log, direcionando para logs de depuração
        /// </summary>
        /// <param name="info">Mensagem informativa do registro, obrigatória e deverá ser sucinta</param>
        /// <param name="details">Detalhes do registro de log, como stack de exceção, observações textuais</param>
        /// <param name="layer">Camada onde ocorreu o registro de log</param>
        /// <param name="contextId">Identificador de transação que agrega vários registros de log</param>
        /// <returns></returns>
        public static Log CreateDebugLog(string info, string details = null, Layers layer = Layers.Unknow, string contextId = null)
        {
            return new Log(info, details, layer, Categories.Debug, contextId);
        }

        /// <summary>
        /// Fábrica para criar objeto Log, direcionando para logs de atenção
        /// </summary>
        /// <param name="info">Mensagem informativa do registro, obrigatória e deverá ser sucinta</param>
        /// <param name="details">Detalhes do registro de log, como stack de exceção, observações textuais</param>
        /// <param name="layer">Camada onde ocorreu o registro de log</param>
        /// <param name="contextId">Identificador de transação que agrega vários registros de log</param>
        /// <returns></returns>
        public static Log CreateWarningLog(string info, string details = null, Layers layer = Layers.Unknow, string contextId = null)
        {
            return new Log(info, details, layer, Categories.Warning, contextId);
        }

        /// <summary>
        /// Fábrica para criar objeto Log, direcionando para logs de falha
        /// </summary>
        /// <param name="info">Mensagem informativa do registro, obrigatória e deverá ser sucinta</param>
        /// <param name="details">Objeto de exceção, obtendo stack da mesma</param>
        /// <param name="layer">Camada onde ocorreu o registro de log</param>
        /// <param name="contextId">Identificador de transação que agrega vários registros de log</param>
        /// <returns></returns>
        public static Log CreateFailureLog(string info, Exception details, Layers layer, string contextId = null)
        {
            // Stores the full exception text, including the stack, in Details. A null details
            // argument throws here.
            return new Log(info, details.ToString(), layer, Categories.Failure, contextId);
        }

        /// <summary>
        /// Fábrica para criar objeto Log fornecendo categoria inclusa como parâmetro
        /// </summary>
        /// <param name="info">Mensagem informativa do registro, obrigatória e deverá ser sucinta</param>
        /// <param name="details">Detalhes do registro de log, como stack de exceção, observações textuais</param>
        /// <param name="layer">Camada onde ocorreu o registro de log</param>
        /// <param name="contextId">Identificador de transação que agrega vários registros de log</param>
        /// <returns></returns>
        public static Log CreateLog(string info, string details, Layers layer, Categories category, string contextId = null)
        {
            // Lets the caller pick any Categories value. It is persisted as its integer value, 1
            // to 4 for the defined members.
            return new Log(info, details, layer, category, contextId);
        }

    }

}
