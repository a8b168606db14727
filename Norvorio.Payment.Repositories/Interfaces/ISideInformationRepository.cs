/*
 * Returns id to name dictionaries for order status, operation type and transaction status.
 */
using System.Collections.Generic;

namespace Norvorio.Payment.Repositories.Interfaces
{
	public interface ISideInformationRepository
	{
		IDictionary<int, string> GetOrderStatus();

		IDictionary<int, string> GetOperationTypes();
		
		IDictionary<int, string> GetTransactionStatus();
	}
}
