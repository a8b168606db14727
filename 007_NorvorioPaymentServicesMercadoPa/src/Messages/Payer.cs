namespace Norvorio.Payment.Services.MercadoPago.MercadoPago.Messages
{
    /// <summary>
    /// The constructor fills only email; the name and identification it takes go to private fields
    /// that are not serialized, so first_name and identification stay null.
    /// </summary>
    public class Payer
    {                
        string name;
        Identification lIdentification;

        public Payer(string name, string email, Identification lIdentification)
        {
            this.name = name;
            this.email = email;
            this.lIdentification = lIdentification;
        }    

        public string first_name { get; set; }
        public string email { get; set; }
        public Identification identification { get; set; }    
    }
}
