using System;

namespace BriveNex.ODL
{
    /// <summary>
    /// One unit's vote on one agenda item of a meeting.
    /// </summary>
    public class Votacao
    {
        public String CodCondominio { get; set; }
        public String CodAssembleia { get; set; }
        public int PontoTrabalho { get; set; }
        public String CodFraccao { get; set; }
        public TipoVotacao TipoVoto { get; set; }
        public String Nome { get; set; }
        public int NVotos { get; set; }
        public double Permilagem { get; set; }
    }
}
