using System;

namespace BriveNex.ODL
{
    /// <summary>
    /// A unit present at a meeting, with its owner, the owner's spouse, votes and per-mille share.
    /// </summary>
    public class PresencaFraccao
    {
        public String CodCondominio { get; set; }
        public String CodAssembleia { get; set; }
        public String CodFraccao { get; set; }
        public String Nome { get; set; }
        public String CodProprietario { get; set; }
        public String NomeProprietario { get; set; }
        public String Conjugue { get; set; }
        public int NVotos { get; set; }
        public double Permilagem { get; set; }
    }
}
