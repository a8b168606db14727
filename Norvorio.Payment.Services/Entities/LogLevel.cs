using Norvorio.Payment.Logs.Services;

namespace Norvorio.Payment.Services.Entities
{
    /// <summary>
    /// Requirer type of the REST log rows this service writes: the acquirer side.
    /// </summary>
    public enum LogLevel
    {
        INFO = RestLogs.RequirerType.Acquirer
    }
}
