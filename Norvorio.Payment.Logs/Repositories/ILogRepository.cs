using Norvorio.Payment.Logs.Entities;
using System;
using System.Collections.Generic;

namespace Norvorio.Payment.Logs.Repositories
{
    /// <summary>
    /// Representa as operações de log disponíveis
    /// </summary>
    public interface ILogRepository
    {
        /// <summary>
        /// Efetua o registro de log no banco de dados, na tabela COMMON.LOG
        /// </summary>
        /// <param name="log">Log a ser gravado</param>
        void RegisterLog(Log log);

        /// <summary>
        /// Recupera logs da tabela COMMON.LOG
        /// </summary>
        /// <param name="startDate">Data e hora de início da filtragem</param>
        /// <param name="endDate">Data e hora fim da filtragem</param>
        /// <param name="contextId">Identificador de transação que agrupa logs</param>
        /// <returns></returns>
        IEnumerable<Log> Get(DateTime? startDate, DateTime? endDate, string contextId = null);
    }

}
