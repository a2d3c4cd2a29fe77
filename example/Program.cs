/*
 * Prints whether the connection check passed, then for every building DB returns prints its
 * meetings, the units present at the first meeting in that list and the building's quorum base.
 */
using System;
using System.Collections.Generic;
using BriveNex.DAL;
using BriveNex.ODL;

namespace BriveNex.Example
{
    /// <summary>
    /// Checks the connection, lists the buildings and each building's meetings, and for the newest
    /// meeting the units present and the quorum totals.
    /// </summary>
    class Program
    {
        static void Main()
        {
            DB db = new DB();
            Console.WriteLine("Connection: " + db.checkConnect());

            foreach (Condominio cond in db.retrieveAllCondominios())
            {
                Console.WriteLine("Building " + cond.CodCondominio + ": " + cond.Nome + " (" + cond.NContribuinte + ")");
                List<Assembleia> assembleias = db.retrieveAssembleiaByCodCondominio(cond.CodCondominio);
                foreach (Assembleia ass in assembleias)
                {
                    Console.WriteLine("  Meeting " + ass.CodAssembleia + " on " + ass.Data.ToString("yyyy-MM-dd HH:mm") +
                        " (or " + ass.DataAlternativa.ToString("yyyy-MM-dd HH:mm") + "): " + ass.Assunto);
                }
                // Guards the index below: a building with no meetings would make assembleias[0]
                // throw, so attendance is skipped but the quorum line still prints.
                if (assembleias.Count > 0)
                {
                    // The attendance lookup takes the meeting code as a string, so the int code is
                    // converted; the first meeting is the newest because DB lists them newest
                    // first.
                    String codAssembleia = assembleias[0].CodAssembleia.ToString();
                    foreach (PresencaFraccao pres in db.retrievePresencaFraccao(cond.CodCondominio, codAssembleia))
                    {
                        Console.WriteLine("    Present: " + pres.CodFraccao + " " + pres.Nome + ", " + pres.NomeProprietario +
                            " / " + pres.Conjugue + ", " + pres.NVotos + " votes, " + pres.Permilagem + " per mille");
                    }
                }
                QuorumInfo quorum = db.retrieveTotaisQuorum(cond.CodCondominio);
                Console.WriteLine("  Quorum base: " + quorum.TotalVotos + " votes, " + quorum.TotalPermilagem + " per mille");
            }
        }
    }
}
