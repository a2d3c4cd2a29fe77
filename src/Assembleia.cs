using System;

namespace BriveNex.ODL
{
    /// <summary>
    /// A building's meeting, with its date and time and the alternative date and time.
    /// </summary>
    public class Assembleia
    {
        public int CodAssembleia { get; set; }
        public String CodCondominio { get; set; }
        public DateTime Data { get; set; }
        public DateTime DataAlternativa { get; set; }
        public String Assunto { get; set; }
    }
}
