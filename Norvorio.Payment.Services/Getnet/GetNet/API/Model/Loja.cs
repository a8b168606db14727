/*
 * Holds one store's record as plain settable properties (identity, contact details, address parts,
 * a city id and an active flag), with no logic or validation.
 */
using System;

namespace Norvorio.Payment.Services.Getnet.GetNet.API.Model
{
    [Serializable]
    public class Loja
    {
        /// <summary>
        /// Leaves every property at its default: LojaId and CidadeId 0, strings null, LojaAtiva
        /// false.
        /// </summary>
        public Loja()
        {
        }

        /// <summary>
        /// Sets only LojaId; every other property keeps its default until assigned.
        /// </summary>
        public Loja(int lojaId)
        {
            this.LojaId = lojaId;
        }

        public int LojaId { get; set; }

        public string LojaNome { get; set; }

        public string CodigoLegado { get; set; }

        public string Logradouro { get; set; }

        public string LogradouroNumero { get; set; }

        public string TelefonePrimario { get; set; }

        public string TelefoneSecundario { get; set; }

        public string EmailContato { get; set; }

        public string URLMaps { get; set; }

        public int CidadeId { get; set; }

        public bool LojaAtiva { get; set; }

        public string CEP { get; set; }

        public string Bairro { get; set; }
    }
}
