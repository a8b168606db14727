/*
 * Serializable address row for an order, with its own key, a CidadeId and a Cidade reference.
 */
using System;

namespace Norvorio.Payment.Services.Getnet.GetNet.API.Model
{
    [Serializable]
    public class PedidoEnderecoFatura
    {
        public PedidoEnderecoFatura()
        {

        }

        public PedidoEnderecoFatura(int pedidoEnderecoFaturaId)
        {
            // Only the key is set; the ids stay zero and the strings stay null.
            PedidoEnderecoFaturaId = pedidoEnderecoFaturaId;
        }

        public int PedidoEnderecoFaturaId { get; set; }
        public int PedidoId { get; set; }
        public int CidadeId { get; set; }
        public string PedidoEnderecoFaturaCEP { get; set; }
        public string PedidoEnderecoFaturaLogradouro { get; set; }
        public string PedidoEnderecoFaturaBairro { get; set; }
        public string PedidoEnderecoFaturaNumero { get; set; }
        public string PedidoEnderecoFaturaComplemento { get; set; }

        /// <summary>
        /// Cidade sits beside CidadeId, and nothing here keeps the two in step.
        /// </summary>
        public Cidade Cidade { get; set; }
    }
}
