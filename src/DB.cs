/*
 * Reads condominium, assembly, fraction and payer data over ODBC from the main DSN, and reads and
 * writes vote and absence records in the internal DSN. Each method creates and opens its own
 * connection, runs its commands and closes it. retrievePresencaFraccao combines both sources: it
 * loads the absent fractions from the internal DSN and drops them from the attendance joined on
 * the main DSN. saveVotacao also records absences through insertAusencia, which uses a separate
 * connection. Every method except saveVotacao catches exceptions and returns whatever it has built
 * so far, so read methods give back a possibly empty or partial result and never null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.Odbc;
using System.Data;
using BriveNex.ODL;

namespace BriveNex.DAL
{
    public class DB
    {
        /// <summary>
        /// Connection string for the main DSN, which the read queries over TCondominio,
        /// TAssembleia, TFraccao, TPresenca and TPagador use.
        /// </summary>
        String cnnString = "DSN=BriveNex;";
        /// <summary>
        /// Connection string for the internal DSN holding the `votacao` and `ausencia` tables,
        /// which are written by saveVotacao, deleteVotacao and insertAusencia and read by
        /// retrieveVotacao and the absence filter.
        /// </summary>
        String cnnInternalString = "DSN=Sollatia_Internal;";

        /// <summary>
        /// Tests only the main DSN by opening and closing a connection; any exception, including a
        /// missing DSN, yields false.
        /// </summary>
        public Boolean checkConnect()
        {
            Boolean retVal = true;

            try
            {
                OdbcConnection cnn = new OdbcConnection(cnnString);
                cnn.Open();
                cnn.Close();
            }
            catch (Exception ex)
            {
                retVal = false;
            }

            return retVal;
        }


        /// <summary>
        /// Returns every condominium ordered by name; if a read fails partway, the caught exception
        /// leaves the list with the rows read before it.
        /// </summary>
        public List<Condominio> retrieveAllCondominios()
        {
            List<Condominio> condominios = new List<Condominio>();
            OdbcConnection cnn = new OdbcConnection(cnnString);
            
            try
            {
                string sql = "SELECT `CodCondominio`, `Nome`, `NContribuinte` FROM `TCondominio` ORDER BY `Nome`";

                OdbcCommand command = new OdbcCommand(sql, cnn);
                cnn.Open();
                OdbcDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    Condominio cond = new Condominio();
                    // GetString throws on a NULL column, which ends the loop through the catch
                    // block.
                    cond.CodCondominio = reader.GetString(0);
                    cond.Nome = reader.GetString(1);
                    cond.NContribuinte = reader.GetString(2);
                    condominios.Add(cond);
                }
                cnn.Close();
            }
            catch (Exception ex)
            {
                if (cnn.State != ConnectionState.Closed)
                {
                    cnn.Close();
                }
            }

            return condominios;
        }

        /// <summary>
        /// Returns the assemblies of one condominium, newest `Data` first; on any error the list
        /// holds the rows parsed before the failure.
        /// </summary>
        public List<Assembleia> retrieveAssembleiaByCodCondominio(String codCondominio) {

            List<Assembleia> assembleias = new List<Assembleia>();
            OdbcConnection cnn = new OdbcConnection(cnnString);

            try
            {
                string sql =    "SELECT `CodAssembleia`, `CodCondominio`, `Data`, `Hora`, `DataAlter`, `HoraAlter`, `Assunto` FROM `TAssembleia` " +
                                "WHERE `CodCondominio` = ? ORDER BY `Data` Desc";

                OdbcCommand command = new OdbcCommand(sql, cnn);
                // ODBC binds `?` markers by position, so the name given here is ignored and the
                // order of AddWithValue calls must match the order of the markers in the SQL.
                command.Parameters.AddWithValue("?", codCondominio);
                cnn.Open();
                OdbcDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    Assembleia ass = new Assembleia();
                    ass.CodAssembleia = reader.GetInt32(0);
                    ass.CodCondominio = reader.GetString(1);
                    // The date comes from `Data` and the time of day from the text column `Hora`,
                    // which are combined into one DateTime.
                    DateTime sqlDate = reader.GetDate(2);
                    String sqlTime = reader.GetString(3);
                    String[] splitTime = sqlTime.Split(':');
                    // For a `Hora` of "18:30" the split gives ["18", "30"], so the time is
                    // 18:30:00; any seconds part after a second colon is ignored and seconds are
                    // set to 0. A value without a colon makes splitTime[1] throw, and the catch
                    // ends the read with the rows parsed so far.
                    ass.Data = new DateTime(sqlDate.Year, sqlDate.Month, sqlDate.Day, Int32.Parse(splitTime[0]), Int32.Parse(splitTime[1]), 0);
                    // The same date-plus-text-time combination is applied to the alternative date
                    // in `DataAlter` and `HoraAlter`.
                    sqlDate = reader.GetDate(4);
                    sqlTime = reader.GetString(5);
                    splitTime = sqlTime.Split(':');
                    ass.DataAlternativa = new DateTime(sqlDate.Year, sqlDate.Month, sqlDate.Day, Int32.Parse(splitTime[0]), Int32.Parse(splitTime[1]), 0);
                    ass.Assunto = reader.GetString(6);
                    assembleias.Add(ass);
                }
                cnn.Close();
            }
            catch (Exception ex)
            {
                if (cnn.State != ConnectionState.Closed)
                {
                    cnn.Close();
                }
            }

            return assembleias;
        }

        /// <summary>
        /// Builds the attendance list for one assembly by joining presences to their fraction and
        /// owning payer on the main DSN, then leaving out fractions recorded as absent in the
        /// internal DSN.
        /// </summary>
        public List<PresencaFraccao> retrievePresencaFraccao(String codCondominio, String codAssembleia)
        {
            List<PresencaFraccao> presencas = new List<PresencaFraccao>();
            OdbcConnection cnn = new OdbcConnection(cnnString);

            try
            {
                // The comments after each selected column give the reader ordinal used below;
                // adding or reordering columns requires the same change to the GetXxx indexes.
                string sql =    "SELECT  " +
		                        "`TFraccao`.`nome`, " +    //0
		                        "`TFraccao`.`codProprietario`, " +  //1
		                        "`TFraccao`.`nvotos`, " +   //2
		                        "`TPagador`.`nome`, " +     //3
		                        "`TPagador`.`conjuge` , " + //4
		                        "`TFraccao`.`codFraccao`, " +   //5
                                "`Permilagem` " +   //6
                                "FROM "+
	                            "((" +
		                        " `TPresenca` inner join `tfraccao` on `tfraccao`.`codfraccao` = `TPresenca`.`codfraccao` " +
		                        ") " +
		                        "inner join `TPagador` on `TPagador`.`codPagador` = `TFraccao`.`codProprietario`" +
	                            ") " +
                                "WHERE  " +
	                            "`TFraccao`.`CodCondominio` = ? and " +
	                            "`TPresenca`.`CodAssembleia` = ?";
                
                // Runs on the internal DSN because `ausencia` is stored there, not with the
                // presence tables.
                string sqlAusencia =    "select `codfraccao` from `ausencia` where `codcondominio` = ? and `codassembleia` = ?";

                OdbcCommand command = new OdbcCommand(sql, cnn);
                command.Parameters.AddWithValue("?", codCondominio);
                command.Parameters.AddWithValue("?", codAssembleia);
                // The main connection is opened here, but its query runs only after the absent
                // fractions have been read and their connection closed.
                cnn.Open();

                OdbcConnection cnnAusencia = new OdbcConnection(cnnInternalString);
                OdbcCommand commAusencia = new OdbcCommand(sqlAusencia, cnnAusencia);
                commAusencia.Parameters.AddWithValue("?", codCondominio);
                commAusencia.Parameters.AddWithValue("?", codAssembleia);
                cnnAusencia.Open();
                OdbcDataReader readerAusencia = commAusencia.ExecuteReader();

                // Codes of fractions marked absent for this condominium and assembly; it is empty
                // when no absences are stored, so every joined row is kept.
                List<String> fraccoesAusentes = new List<String>();
                while (readerAusencia.Read())
                {
                    fraccoesAusentes.Add(readerAusencia.GetString(0));
                }
                readerAusencia.Close();
                cnnAusencia.Close();

                OdbcDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    PresencaFraccao pres = new PresencaFraccao();
                    pres.CodCondominio = codCondominio;
                    pres.CodAssembleia = codAssembleia;
                    pres.Nome = reader.GetString(0);
                    pres.CodProprietario = reader.GetString(1);
                    pres.NVotos = reader.GetInt32(2);
                    pres.NomeProprietario = reader.GetString(3);
                    pres.Conjugue = reader.GetString(4);
                    pres.CodFraccao = reader.GetString(5);
                    pres.Permilagem = reader.GetDouble(6);
                    // With fraccoesAusentes = ["F3"], a joined row whose codFraccao is "F3" is
                    // skipped and all other rows are added.
                    if (!fraccoesAusentes.Contains(pres.CodFraccao))
                    {
                        presencas.Add(pres);
                    }
                }
                cnn.Close();
            }
            catch (Exception ex)
            {
                if (cnn.State != ConnectionState.Closed)
                {
                    cnn.Close();
                }
            }
            return presencas;
        }


        /// <summary>
        /// Sums the votes and permilagem of all fractions of one condominium into a QuorumInfo.
        /// </summary>
        public QuorumInfo retrieveTotaisQuorum(String codCondominio)
        {
            QuorumInfo retVal = new QuorumInfo();
            OdbcConnection cnn = new OdbcConnection(cnnString);

            try
            {
                string sql = "SELECT  " +
                                "sum(`nvotos`), " +
                                "sum(`permilagem`) " +
                                "FROM " +
                                "`tfraccao` " +
                                "WHERE  " +
                                "`CodCondominio` = ?";

                OdbcCommand command = new OdbcCommand(sql, cnn);
                command.Parameters.AddWithValue("?", codCondominio);
                cnn.Open();
                OdbcDataReader reader = command.ExecuteReader();
                // The aggregate returns one row even when nothing matches; in that case the sums
                // are NULL, GetInt32 throws, and the QuorumInfo is returned as it was constructed.
                if(reader.Read())
                {
                    retVal.TotalVotos = reader.GetInt32(0);
                    retVal.TotalPermilagem = reader.GetDouble(1);
                }
                cnn.Close();
            }
            catch (Exception ex)
            {
                if (cnn.State != ConnectionState.Closed)
                {
                    cnn.Close();
                }
            }
            return retVal;
        }

        /// <summary>
        /// Returns the stored votes for one agenda item, identified by condominium, assembly and
        /// item number, from the internal DSN.
        /// </summary>
        public List<Votacao> retrieveVotacao(String codCondominio, String codAssembleia, int pontoTrabalho)
        {
            List<Votacao> retVal = new List<Votacao>();
            OdbcConnection cnn = new OdbcConnection(cnnInternalString);

            try
            {
                string sql =    "SELECT " +
                                "`codFraccao`, " +
                                "`tipoVoto`, " +
                                "`nome`, " +
                                "`nvotos`, " +
                                "`permilagem`  FROM `votacao` " +
                                "WHERE  " +
                                "`codCondominio` = ? and " +
                                "`codAssembleia` = ? and " +
                                "`pontoTrabalho` = ?";

                OdbcCommand command = new OdbcCommand(sql, cnn);
                command.Parameters.AddWithValue("?", codCondominio);
                command.Parameters.AddWithValue("?", codAssembleia);
                command.Parameters.AddWithValue("?", pontoTrabalho);
                cnn.Open();
                OdbcDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    Votacao voto = new Votacao();
                    voto.CodAssembleia = codAssembleia;
                    voto.CodCondominio = codCondominio;
                    voto.PontoTrabalho = pontoTrabalho;
                    // tipoVoto is stored as the integer value of TipoVotacao, which saveVotacao
                    // writes with an (int) cast, so the value round-trips through this cast.
                    voto.TipoVoto = (TipoVotacao) reader.GetInt32(1);
                    voto.CodFraccao = reader.GetString(0);
                    voto.Nome = reader.GetString(2);
                    voto.NVotos = reader.GetInt32(3);
                    voto.Permilagem = reader.GetDouble(4);
                    retVal.Add(voto);                
                }
                cnn.Close();
            }
            catch (Exception ex)
            {
                if (cnn.State != ConnectionState.Closed)
                {
                    cnn.Close();
                }
            }
            return retVal;
        
        }

        /// <summary>
        /// Replaces the votes stored for one agenda item with the given list, in one transaction:
        /// a failure leaves the stored votes as they were and is thrown to the caller.
        /// </summary>
        public void saveVotacao(List<Votacao> votacaoActual)
        {
            OdbcConnection cnn = new OdbcConnection(cnnInternalString);

            try
            {
                string sql = "DELETE FROM `votacao` WHERE `codCondominio` = ? and `codAssembleia` = ? and `pontoTrabalho` = ? ";
                string sqlInsert = "INSERT INTO `votacao` (`codCondominio`, `codAssembleia`, `pontoTrabalho`, `codFraccao`, `tipoVoto`, `nome`, `nvotos`, `permilagem`) " +
                            "VALUES (?, ?, ?, ?, ?, ?, ?, ?)";
                
                cnn.Open();
                OdbcTransaction transaction = cnn.BeginTransaction();
                OdbcCommand command = new OdbcCommand(sql, cnn, transaction);

                // The delete runs once, with the keys of the first vote in the list, so every
                // entry is expected to belong to the same condominium, assembly and item. An empty
                // list runs no delete and no insert and commits nothing, which leaves the stored
                // votes unchanged.
                bool removeDone = false;
                foreach (Votacao vot in votacaoActual)
                {
                    if (vot.TipoVoto == TipoVotacao.Ausencia)
                    {
                        // insertAusencia opens its own connection and does not take part in this
                        // transaction, so an absence written here stays stored even if the votes
                        // are rolled back. Its own errors are caught inside insertAusencia and do
                        // not reach this method.
                        insertAusencia(vot.CodCondominio, vot.CodAssembleia, vot.CodFraccao);
                    }
                    if (!removeDone)
                    {
                        command.Parameters.AddWithValue("?", vot.CodCondominio);
                        command.Parameters.AddWithValue("?", vot.CodAssembleia);
                        command.Parameters.AddWithValue("?", vot.PontoTrabalho);
                        command.ExecuteNonQuery();
                        removeDone = true;
                    }
                    // A new command is created for each vote so that its parameter collection
                    // holds exactly the eight values for this row.
                    OdbcCommand commandInsert = new OdbcCommand(sqlInsert, cnn, transaction);
                    commandInsert.Parameters.AddWithValue("?", vot.CodCondominio);
                    commandInsert.Parameters.AddWithValue("?", vot.CodAssembleia);
                    commandInsert.Parameters.AddWithValue("?", vot.PontoTrabalho);
                    commandInsert.Parameters.AddWithValue("?", vot.CodFraccao);
                    commandInsert.Parameters.AddWithValue("?", (int)vot.TipoVoto);
                    commandInsert.Parameters.AddWithValue("?", vot.Nome);
                    commandInsert.Parameters.AddWithValue("?", vot.NVotos);
                    commandInsert.Parameters.AddWithValue("?", vot.Permilagem);
                    commandInsert.ExecuteNonQuery();
                }
                transaction.Commit();
                cnn.Close();
            }
            catch (Exception ex)
            {
                // Closing the connection rolls back the uncommitted delete and inserts.
                if (cnn.State != ConnectionState.Closed)
                {
                    cnn.Close();
                }
                throw;
            }
        }

        /// <summary>
        /// Removes the stored absences for the assembly and the stored votes for the item, keyed by
        /// the entries in the list, on one connection without a transaction; errors are swallowed,
        /// so earlier deletes stay done.
        /// </summary>
        public void deleteVotacao(List<Votacao> votacaoActual)
        {
            OdbcConnection cnn = new OdbcConnection(cnnInternalString);

            try
            {
                string sql = "DELETE FROM `votacao` WHERE `codCondominio` = ? and `codAssembleia` = ? and `pontoTrabalho` = ? ";
                string sqlAus = "DELETE FROM `ausencia` WHERE `codCondominio` = ? and `codAssembleia` = ?";

                cnn.Open();
                OdbcCommand commandAus = new OdbcCommand(sqlAus, cnn);
                OdbcCommand command = new OdbcCommand(sql, cnn);

                bool removeDone = false;
                foreach (Votacao vot in votacaoActual)
                {
                    // Parameters are added to commandAus on every iteration, and the delete runs
                    // once per vote.
                    commandAus.Parameters.AddWithValue("?", vot.CodCondominio);
                    commandAus.Parameters.AddWithValue("?", vot.CodAssembleia);
                    commandAus.ExecuteNonQuery();
                    // The vote-delete parameters are bound from the first vote only, yet the
                    // delete runs once per vote; after the first execution the later ones find no
                    // rows left for that key.
                    if (!removeDone)
                    {
                        command.Parameters.AddWithValue("?", vot.CodCondominio);
                        command.Parameters.AddWithValue("?", vot.CodAssembleia);
                        command.Parameters.AddWithValue("?", vot.PontoTrabalho);
                        removeDone = true;
                    }
                    command.ExecuteNonQuery();                   
                }
                cnn.Close();
            }
            catch (Exception ex)
            {
                if (cnn.State != ConnectionState.Closed)
                {
                    cnn.Close();
                }
            }
        }

        /// <summary>
        /// Stores one absence row for a fraction in an assembly. It deletes any existing row for
        /// the same key and then inserts a new one, so repeated calls leave a single row. Errors
        /// are swallowed.
        /// </summary>
        public void insertAusencia(String codCondominio, String codAssembleia, String codFraccao)
        {
            OdbcConnection cnn = new OdbcConnection(cnnInternalString);

            try
            {
                // The delete runs before the insert so that calling this twice for the same
                // fraction does not add a second row.
                String sql = "DELETE FROM `ausencia` WHERE `codCondominio` = ? and `codAssembleia` = ? and `codfraccao` = ? ";
                String insertSql = "INSERT INTO `ausencia` (`codcondominio`, `codassembleia`, `codfraccao`) VALUES(?, ?, ?)";

                cnn.Open();
                OdbcCommand command = new OdbcCommand(sql, cnn);
                command.Parameters.AddWithValue("?", codCondominio);
                command.Parameters.AddWithValue("?", codAssembleia);
                command.Parameters.AddWithValue("?", codFraccao);
                command.ExecuteNonQuery();

                OdbcCommand commandInsert = new OdbcCommand(insertSql, cnn);
                commandInsert.Parameters.AddWithValue("?", codCondominio);
                commandInsert.Parameters.AddWithValue("?", codAssembleia);
                commandInsert.Parameters.AddWithValue("?", codFraccao);
                commandInsert.ExecuteNonQuery();
                cnn.Close();
            }
            catch (Exception ex)
            {
                if (cnn.State != ConnectionState.Closed)
                {
                    cnn.Close();
                }
            }
        }

    }
}
