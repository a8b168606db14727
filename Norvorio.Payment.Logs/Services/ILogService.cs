using Norvorio.Payment.Logs.Entities;
using System;
using System.Collections.Generic;

namespace Norvorio.Payment.Logs.Services
{
    /// <summary>
    /// Representa as operações de log disponíveis para uso do componente
    /// </summary>
    public interface ILogService
    {
        /// <summary>
        /// Efetua o registro de log no banco de dados, na tabela COMMON.LOG
        /// </summary>
        /// <param name="log">Log a ser gravado</param>
        void RegisterLog(Log log);

        /// <summary>
        /// Adiciona log ao lote. 
        /// Este método auxilia no registro de log somente para debugging, sendo pouco efetivo para modo de produção.
        /// </summary>
        /// <param name="log">Log a ser gravado</param>
        void AddToBatch(Log log);

        /// <summary>
        /// Registra logs adicionados ao lote na tabela COMMON.LOG do DB
        /// </summary>
        /// <param name="contextId">Identificador de transação que agrupa logs</param>
        void BatchRegister(string contextId = null);

        /// <summary>
        /// Recupera logs da tabela COMMON.LOG
        /// </summary>
        /// <param name="startDate">Data e hora de início da filtragem</param>
        /// <param name="endDate">Data e hora fim da filtragem</param>
        /// <param name="contextId">Identificador de transação que agrupa logs</param>
        /// <returns></returns>
        IEnumerable<Log> GetLogs(DateTime? startDate, DateTime? endDate, string contextId = null);
    }
}
