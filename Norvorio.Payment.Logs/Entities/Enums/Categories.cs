using System.ComponentModel;

namespace Norvorio.Payment.Logs.Entities.Enums
{
    /// <summary>
    /// Representa os possíveis níveis de segurança (mensagens informativas, de atenção ou de erro), servindo como base para filtragem.
    /// </summary>
    public enum Categories
    {
        /// <summary>
        /// Contém mensagem informativa sobre a operação, que é usado sobretudo para identificar desempenho e auxilia em tarefas de administração de segurança (ex: viagens indevidas)
        /// </summary>
        [Description("Informação")]
        Information = 1,

        /// <summary>
        /// Carrega informações, como stack de exceção, para verificar e corrigir problemas do sistema (especialmente em eventuais falhas)
        /// </summary>
        [Description("Depuração")]
        Debug = 2,

        /// <summary>
        /// Registro de aviso, para fins de atenção, sem necessariamente gerar exceção
        /// </summary>
        [Description("Aviso")]
        Warning = 3,

        /// <summary>
        /// Registro de eventual falha completa, onde detalhes incluem stack de exceção inclusive, para identificar problemas em sua raíz (interna ou causada por mau uso consecutivo)
        /// </summary>
        [Description("Falha")]
        Failure = 4,

        // Categories named by the callers, numbered on from 5.
        BusinessRule, Data, ERROR, Error, Exception, GeneralInformation, Infrastructure, Request, Response, Success,
        TRACE, Unauthorized, UnknownException, WARNING, Warn
    }

}
