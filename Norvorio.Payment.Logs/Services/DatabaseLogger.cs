using Norvorio.Payment.Logs.Entities;
using Norvorio.Payment.Logs.Repositories;
using System;
using System.Collections.Generic;

using System.Configuration;

namespace Norvorio.Payment.Logs.Services
{
    /// <summary>
    /// Componente para registro de logs de operação das camadas de domínio: Domínio e Aplicação
    /// </summary>
    public class DatabaseLogger : ILogService
    {
        private readonly ILogRepository _logRepository;
        private readonly IList<Log> _logBatch;
        /// <summary>
        /// Logging runs only when this is exactly "1". A missing or empty setting keeps "0", and
        /// any other value also disables it.
        /// </summary>
        private string gEnableDebugLog = "0";

        /// <summary>
        /// The setting is read once here, so a configuration change takes effect only for a new
        /// instance.
        /// </summary>
        public DatabaseLogger(ILogRepository logRepository)
        {
            this._logRepository = logRepository;
            this._logBatch = new List<Log>();

            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["enableDebugLog"]))
            {
                this.gEnableDebugLog = ConfigurationManager.AppSettings["enableDebugLog"];
            }
        }

        /// <summary>
        /// Efetua o registro de log no banco de dados, na tabela COMMON.LOG
        /// </summary>
        /// <param name="log">Log a ser gravado</param>
        public void RegisterLog(Log log)
        {
            if (this.gEnableDebugLog == "1")
            {
                this._logRepository.RegisterLog(log);
            }
        }

        /// <summary>
        /// Adiciona log ao lote. 
        /// Este método auxilia no registro de log somente para debugging, sendo pouco efetivo para modo de produção.
        /// </summary>
        /// <param name="log">Log a ser gravado</param>
        public void AddToBatch(Log log)
        {
            if (this.gEnableDebugLog == "1")
            {
                this._logBatch.Add(log);
            }
        }

        /// <summary>
        /// Registra logs adicionados ao lote na tabela COMMON.LOG do DB
        /// </summary>
        /// <param name="contextId">Identificador de transação que agrupa logs</param>
        public void BatchRegister(string contextId = null)
        {
            if (this.gEnableDebugLog == "1")
            {
                contextId = contextId ?? Guid.NewGuid().ToString();

                // All ids are stamped before any insert, so every row written in this call shares
                // one context.
                foreach (var log in this._logBatch)
                {
                    log.ContextId = contextId;
                }
                foreach (var log in this._logBatch)
                {
                    // RegisterLog checks the flag again and writes through the repository one row
                    // at a time.
                    this.RegisterLog(log);
                }
                this._logBatch.Clear();
            }
        }

        /// <summary>
        /// Recupera logs da tabela COMMON.LOG
        /// </summary>
        /// <param name="startDate">Data e hora de início da filtragem</param>
        /// <param name="endDate">Data e hora fim da filtragem</param>
        /// <param name="contextId">Identificador de transação que agrupa logs</param>
        /// <returns></returns>
        public IEnumerable<Log> GetLogs(DateTime? startDate, DateTime? endDate, string contextId = null)
        {
            return this._logRepository.Get(startDate, endDate, contextId);
        }
    }
}
