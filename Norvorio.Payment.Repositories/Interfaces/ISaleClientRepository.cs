/*
 * Reads one sale client by its Int64 id.
 */
using Norvorio.Payment.Repositories.Entities;
using System;

namespace Norvorio.Payment.Repositories.Interfaces
{
  public interface ISaleClientRepository
  {
    SaleClient Get(Int64 salesClientId);
  }
}
