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
		Commercial = 2
	}
}
