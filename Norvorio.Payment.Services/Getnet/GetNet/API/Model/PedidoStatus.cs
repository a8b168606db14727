/*
 * Serializable order status holding a status text and colour and icon strings.
 */
using System;

namespace Norvorio.Payment.Services.Getnet.GetNet.API.Model
{
    [Serializable]
    public class PedidoStatus
    {
        public PedidoStatus()
        {

        }

        /// <summary>
        /// Sets only the id; Status, StatusCor and StatusIcone stay null.
        /// </summary>
        public PedidoStatus(int pedidoStatusId)
        {
            PedidoStatusId = pedidoStatusId;
        }

        public int PedidoStatusId { get; set; }
        public string Status { get; set; }
        public string StatusCor { get; set; }
        public string StatusIcone { get; set; }
    }
}
