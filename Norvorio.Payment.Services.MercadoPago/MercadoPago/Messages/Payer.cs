namespace Norvorio.Payment.Services.MercadoPago.MercadoPago.Messages
{
    /// <summary>
    /// The constructor fills first_name, email and identification, the fields sent to the API.
    /// </summary>
    public class Payer
    {                
        public Payer(string name, string email, Identification lIdentification)
        {
            this.first_name = name;
            this.email = email;
            this.identification = lIdentification;
        }    

        public string first_name { get; set; }
        public string email { get; set; }
        public Identification identification { get; set; }    
    }
}
