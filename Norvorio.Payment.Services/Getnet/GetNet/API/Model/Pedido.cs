/*
 * Serializable order record holding dates, totals, freight, optional store and scheduling fields
 * and legacy codes. It also holds two address collections and references to its customer, store
 * and status.
 */
using System;
using System.Collections.Generic;

namespace Norvorio.Payment.Services.Getnet.GetNet.API.Model
{
    [Serializable]
    public class Pedido
    {
        /// <summary>
        /// Starts both address collections as empty sets, so callers can enumerate them without a
        /// null check.
        /// </summary>
        public Pedido()
        {
            PedidoEnderecos = new HashSet<PedidoEndereco>();
            PedidoEnderecoFaturas = new HashSet<PedidoEnderecoFatura>();
        }

        /// <summary>
        /// Sets only the id; both address collections stay null with this constructor.
        /// </summary>
        public Pedido(int pedidoId)
        {
            PedidoId = pedidoId;
        }

        public int PedidoId { get; set; }
        public int ClienteId { get; set; }
        public DateTime PedidoData { get; set; }
        public string Observacao { get; set; }
        public decimal ValorTotal { get; set; }
        /// <summary>
        /// Nullable fields may be absent, while ValorTotal and ValorFrete default to zero.
        /// </summary>
        public int? LojaId { get; set; }
        public DateTime? DataHoraAgendamento { get; set; }
        public int? CodigoLegado { get; set; }
        public int? CodigoLegadoServico { get; set; }
        public decimal ValorFrete { get; set; }
        public DateTime? DataRetornoERP { get; set; }

        public IEnumerable<PedidoEndereco> PedidoEnderecos { get; set; }
        public IEnumerable<PedidoEnderecoFatura> PedidoEnderecoFaturas { get; set; }
        public Cliente Cliente { get; set; }
        public Loja Loja { get; set; }
        public PedidoStatus PedidoStatus { get; set; }
    }
}
