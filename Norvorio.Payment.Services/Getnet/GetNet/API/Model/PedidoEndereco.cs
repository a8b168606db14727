/*
 * Serializable address row linked to an order through PedidoId and to a city through CidadeId.
 */
using System;

namespace Norvorio.Payment.Services.Getnet.GetNet.API.Model
{
    [Serializable]
    public class PedidoEndereco
    {
        public PedidoEndereco()
        {

        }

        /// <summary>
        /// Sets only the key; the ids stay zero and the text fields stay null.
        /// </summary>
        public PedidoEndereco(int pedidoEnderecoId)
        {
            PedidoEnderecoId = pedidoEnderecoId;
        }

        public int PedidoEnderecoId { get; set; }
        public int PedidoId { get; set; }
        public int CidadeId { get; set; }
        /// <summary>
        /// CEP and number are stored as strings.
        /// </summary>
        public string PedidoEnderecoCEP { get; set; }
        public string PedidoEnderecoLogradouro { get; set; }
        public string PedidoEnderecoBairro { get; set; }
        public string PedidoEnderecoNumero { get; set; }
        public string PedidoEnderecoComplemento { get; set; }
    }
}
