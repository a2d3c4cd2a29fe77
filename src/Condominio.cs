using System;

namespace BriveNex.ODL
{
    /// <summary>
    /// A building, as listed by DB.retrieveAllCondominios.
    /// </summary>
    public class Condominio
    {
        public String CodCondominio { get; set; }
        public String Nome { get; set; }
        public String NContribuinte { get; set; }
    }
}
