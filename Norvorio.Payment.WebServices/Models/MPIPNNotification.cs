/*
 * Binds a notification body whose only field is a lowercase id.
 */
namespace Norvorio.Payment.WebServices.Models
{
    public class MPIPNNotification
    {
        public string id { get; set; }
    }
}
