/*
 * Gives API controllers a debug logger that appends the raw request body, the controller and
 * action names and a caller message to an hourly file under the application's logs folder.
 * LogWrite builds the entry and opens the file only when the enableDebugLog setting is "1", then
 * hands it to LogText, which adds a timestamp header and a separator line.
 */
using System; 
using System.IO;
using System.Web;
using System.Configuration;
using System.Web.Http;

namespace Norvorio.Payment.WebServices.Controllers
{
    public class BaseController : ApiController
    {
        public void LogWrite(string pLogMessage)
        {
            string strData;
            string ActionName = ActionContext.ActionDescriptor.ActionName;
            string ControllerName = ControllerContext.ControllerDescriptor.ControllerName;
            string enableDebugLog = "0";
            // The yyyyMMddHH stamp starts a new file each hour.
            string logFile = "log_" + System.DateTime.Now.ToString("yyyyMMddHH") + ".txt";
            // The body is read from its start to the end and the reader disposed (the stream left open)
            // whether or not logging is enabled.
            System.Web.HttpContext.Current.Request.InputStream.Position = 0;
            using (StreamReader streamReader = new StreamReader(System.Web.HttpContext.Current.Request.InputStream, System.Text.Encoding.UTF8, true, 1024, true)) { strData = streamReader.ReadToEnd(); }
            // A missing or empty setting keeps the default "0", so logging stays off unless the
            // value is exactly "1".
            if (!String.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["enableDebugLog"]))
            {
                enableDebugLog = System.Configuration.ConfigurationManager.AppSettings["enableDebugLog"];
            }
            pLogMessage = "JSON Request: " + "\n" + "\n" + strData + "\n" + " Action: " + ControllerName + "->" + ActionName + "\n" + " Message: " + pLogMessage + "\n" + "\n";
            try
            {
                if (enableDebugLog == "1")
                {
                    // AppendText creates the file if needed but not the logs folder; any exception
                    // here is caught and ignored, so the action carries on.
                    using (StreamWriter swLogFile = System.IO.File.AppendText(System.AppDomain.CurrentDomain.BaseDirectory + "\\logs\\" + logFile))
                    {
                        LogText(pLogMessage, swLogFile);
                    }
                }
            }
            catch (Exception ex) { }
        }
        /// <summary>
        /// Writes to any TextWriter; write errors are discarded.
        /// </summary>
        public void LogText(string logMessage, TextWriter txtWriter)
        {
            try
            {
                txtWriter.Write("Log Entry : ");
                txtWriter.WriteLine("{0} {1}", DateTime.Now.ToLongTimeString(), DateTime.Now.ToLongDateString());
                txtWriter.WriteLine("  :{0}", logMessage);
                txtWriter.WriteLine("-------------------------------");
            }
            catch (Exception ex) { }
        }
    }
}
