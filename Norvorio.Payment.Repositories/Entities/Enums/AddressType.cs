namespace Norvorio.Payment.Repositories.Entities.Enums
{
	/// <summary>
	/// The address type
	/// </summary>
	public enum AddressType
	{
		/// <summary>
		/// Values start at 1, so a default of 0 is not a valid address type.
		/// </summary>
		Residential = 1,
		Commercial = 2,
		// Other names the callers use for the same two types ('C' is commercial).
		Business = Commercial, Billing = Commercial, BILLING = Commercial,
		Home = Residential, Shipping = Residential, DELIVERY = Residential
	}
}
