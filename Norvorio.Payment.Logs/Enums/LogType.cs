using Norvorio.Payment.Logs.Services;

namespace Norvorio.Payment.Logs.Enums
{
    /// <summary>
    /// Requirer type of a request log (RestLogs.saveLog/updLog): s is the gateway's side, the acquirer.
    /// </summary>
    public enum LogType
    {
        s = RestLogs.RequirerType.Acquirer
    }
}
