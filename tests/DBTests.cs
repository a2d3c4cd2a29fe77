/*
 * Tests DB against live ODBC data sources: each test writes fixture rows straight through Exec,
 * calls DB, and asserts what comes back. xUnit builds a fresh instance for every test and disposes
 * it afterwards, so the cleanup runs before and after each test. Fixtures share fixed codes
 * (buildings TST1 and TST2, meeting 990001), so the cleanup must cover every table a test touches.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Linq;
using BriveNex.DAL;
using BriveNex.ODL;
using Xunit;

namespace BriveNex.Tests
{
    /// <summary>
    /// The jobs of DB against the real databases behind the DSNs that db/start registers. Every row
    /// a test puts in has a code that starts with TST; each test removes them before and after.
    /// </summary>
    public class DBTests : IDisposable
    {
        /// <summary>
        /// Main holds buildings, meetings, payers, units and attendance; Internal holds votes and
        /// absences, so each fixture and cleanup statement must go to the right one.
        /// </summary>
        const String Main = "DSN=BriveNex;";
        const String Internal = "DSN=Sollatia_Internal;";
        /// <summary>
        /// Inserted as an int into TPresenca and TAssembleia, but passed to DB as a string through
        /// ToString.
        /// </summary>
        const int Meeting = 990001;

        DB db = new DB();

        public DBTests()
        {
            // Clears rows a previous run left behind if it stopped before its own Dispose, so no
            // test starts with stale TST data.
            Dispose();
        }

        public void Dispose()
        {
            Exec(Main, "DELETE FROM `TCondominio` WHERE `CodCondominio` LIKE 'TST%'");
            Exec(Main, "DELETE FROM `TAssembleia` WHERE `CodCondominio` LIKE 'TST%'");
            Exec(Main, "DELETE FROM `TPagador` WHERE `CodPagador` LIKE 'TST%'");
            Exec(Main, "DELETE FROM `TFraccao` WHERE `CodCondominio` LIKE 'TST%'");
            // Attendance rows are matched by unit code, since they hold only a meeting and a unit.
            Exec(Main, "DELETE FROM `TPresenca` WHERE `CodFraccao` LIKE 'TST%'");
            Exec(Internal, "DELETE FROM `votacao` WHERE `codCondominio` LIKE 'TST%'");
            Exec(Internal, "DELETE FROM `ausencia` WHERE `codcondominio` LIKE 'TST%'");
        }

        /// <summary>
        /// Runs one statement with positional parameters and returns the first column of the first
        /// row, if any.
        /// </summary>
        static object Exec(String dsn, String sql, params object[] values)
        {
            using (OdbcConnection cnn = new OdbcConnection(dsn))
            {
                OdbcCommand command = new OdbcCommand(sql, cnn);
                foreach (object value in values)
                {
                    // ODBC binds ? markers by position and ignores the name, so values must be
                    // passed in the same order as the markers appear.
                    command.Parameters.AddWithValue("?", value);
                }
                cnn.Open();
                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// Units TST-A (owner TSTP1, 3 votes, 125.4 per mille) and TST-B (owner TSTP2, 2 votes, 74.5)
        /// of building TST1, both present at meeting 990001.
        /// </summary>
        static void AddUnits()
        {
            // Payer rows are code, owner name and spouse name, matching the owner and spouse names
            // the attendance test expects.
            Exec(Main, "INSERT INTO `TPagador` VALUES (?, ?, ?), (?, ?, ?)",
                "TSTP1", "Ana Silva", "Rui Silva", "TSTP2", "Joao Costa", "Marta Costa");
            // Unit rows are code, building, name, owner code, votes and per-mille share.
            Exec(Main, "INSERT INTO `TFraccao` VALUES (?, ?, ?, ?, ?, ?), (?, ?, ?, ?, ?, ?)",
                "TST-A", "TST1", "1 Esq", "TSTP1", 3, 125.4, "TST-B", "TST1", "1 Dto", "TSTP2", 2, 74.5);
            Exec(Main, "INSERT INTO `TPresenca` VALUES (?, ?), (?, ?)", Meeting, "TST-A", Meeting, "TST-B");
        }

        static Votacao Vote(int ponto, String codFraccao, TipoVotacao tipo)
        {
            // Every vote is for building TST1 and meeting 990001 with 1 vote and 10.5 per mille;
            // only item, unit and vote type vary.
            return new Votacao { CodCondominio = "TST1", CodAssembleia = Meeting.ToString(), PontoTrabalho = ponto,
                CodFraccao = codFraccao, TipoVoto = tipo, Nome = "Unit " + codFraccao, NVotos = 1, Permilagem = 10.5 };
        }

        List<String> Present()
        {
            return db.retrievePresencaFraccao("TST1", Meeting.ToString()).Select(p => p.CodFraccao).OrderBy(c => c).ToList();
        }

        String Votes(int ponto)
        {
            return String.Join(",", db.retrieveVotacao("TST1", Meeting.ToString(), ponto)
                .OrderBy(v => v.CodFraccao).Select(v => v.CodFraccao + ":" + v.TipoVoto));
        }

        [Fact]
        public void CheckConnectOpensTheMainDataSource()
        {
            Assert.True(db.checkConnect());
        }

        [Fact]
        public void BuildingsAreListedByName()
        {
            Exec(Main, "INSERT INTO `TCondominio` VALUES (?, ?, ?), (?, ?, ?)",
                "TST1", "TST Zeta", "501", "TST2", "TST Alfa", "502");

            // Other buildings exist in the real data, so only TST rows are kept; expecting TST2
            // before TST1 shows the list is ordered by name (TST Alfa before TST Zeta), not by
            // code.
            List<Condominio> ours = db.retrieveAllCondominios().Where(c => c.CodCondominio.StartsWith("TST")).ToList();

            Assert.Equal(new[] { "TST2", "TST1" }, ours.Select(c => c.CodCondominio));
            Assert.Equal("TST Alfa", ours[0].Nome);
            Assert.Equal("502", ours[0].NContribuinte);
        }

        [Fact]
        public void MeetingsComeNewestFirstWithTheirTimesAndOnlyForTheBuilding()
        {
            // Meeting rows are code, building, date, time as text, alternative date, alternative
            // time and subject; DB must join each date with its time, as the asserts below check.
            Exec(Main, "INSERT INTO `TAssembleia` VALUES (?, ?, ?, ?, ?, ?, ?), (?, ?, ?, ?, ?, ?, ?), (?, ?, ?, ?, ?, ?, ?)",
                990001, "TST1", new DateTime(2026, 3, 10), "18:30", new DateTime(2026, 3, 17), "19:05", "Contas",
                990002, "TST1", new DateTime(2026, 11, 20), "20:15", new DateTime(2026, 11, 27), "20:45", "Obras",
                990003, "TST2", new DateTime(2026, 12, 1), "10:00", new DateTime(2026, 12, 8), "10:00", "Outro");

            List<Assembleia> meetings = db.retrieveAssembleiaByCodCondominio("TST1");

            // 990002 in November comes before 990001 in March, and 990003 belongs to TST2 so it is
            // left out.
            Assert.Equal(new[] { 990002, 990001 }, meetings.Select(a => a.CodAssembleia));
            Assert.Equal(new DateTime(2026, 11, 20, 20, 15, 0), meetings[0].Data);
            Assert.Equal(new DateTime(2026, 3, 17, 19, 5, 0), meetings[1].DataAlternativa);
            Assert.Equal("Obras", meetings[0].Assunto);
            Assert.Equal("TST1", meetings[0].CodCondominio);
        }

        [Fact]
        public void AttendanceLeavesOutAbsentUnitsAndOtherBuildings()
        {
            AddUnits();
            Exec(Main, "INSERT INTO `TFraccao` VALUES (?, ?, ?, ?, ?, ?), (?, ?, ?, ?, ?, ?)",
                "TST-C", "TST1", "2 Esq", "TSTP1", 1, 50.0, "TST-X", "TST2", "R/C", "TSTP2", 1, 20.0);
            Exec(Main, "INSERT INTO `TPresenca` VALUES (?, ?), (?, ?)", Meeting, "TST-C", Meeting, "TST-X");
            // TST-C and TST-X both have attendance rows, yet TST-C is marked absent and TST-X
            // belongs to TST2, so neither may be listed.
            Exec(Internal, "INSERT INTO `ausencia` VALUES (?, ?, ?)", "TST1", Meeting.ToString(), "TST-C");

            List<PresencaFraccao> present = db.retrievePresencaFraccao("TST1", Meeting.ToString()).OrderBy(p => p.CodFraccao).ToList();

            Assert.Equal(new[] { "TST-A", "TST-B" }, present.Select(p => p.CodFraccao));
            PresencaFraccao a = present[0];
            Assert.Equal(new[] { "1 Esq", "TSTP1", "Ana Silva", "Rui Silva" }, new[] { a.Nome, a.CodProprietario, a.NomeProprietario, a.Conjugue });
            Assert.Equal(3, a.NVotos);
            Assert.Equal(125.4, a.Permilagem, 6);
        }

        [Fact]
        public void QuorumCountsEveryUnitWithAFractionalShare()
        {
            AddUnits();
            // With TST-B no longer present the totals still include it, proving the quorum base
            // counts every unit: 3 + 2 = 5 votes and 125.4 + 74.5 = 199.9 per mille.
            Exec(Main, "DELETE FROM `TPresenca` WHERE `CodFraccao` = ?", "TST-B");

            QuorumInfo quorum = db.retrieveTotaisQuorum("TST1");
            // TST2 has no units here, so both totals must come back as zero rather than failing.
            QuorumInfo none = db.retrieveTotaisQuorum("TST2");

            Assert.Equal(5, quorum.TotalVotos);
            Assert.Equal(199.9, quorum.TotalPermilagem, 6);
            Assert.Equal(0, none.TotalVotos);
            Assert.Equal(0, none.TotalPermilagem);
        }

        [Fact]
        public void SavingReplacesTheItemsVotesAnEmptyListKeepsThemAndAFailedSaveKeepsThem()
        {
            db.saveVotacao(new List<Votacao> { Vote(1, "TST-A", TipoVotacao.Favor), Vote(1, "TST-B", TipoVotacao.Contra) });
            // The second save for item 1 replaces both earlier votes, leaving only TST-A's
            // abstention, and the empty save then changes nothing.
            db.saveVotacao(new List<Votacao> { Vote(1, "TST-A", TipoVotacao.Abstencao) });
            db.saveVotacao(new List<Votacao>());

            Assert.Equal("TST-A:Abstencao", Votes(1));

            // A name longer than its column can't be stored: the call fails and the stored votes stay.
            Votacao tooLong = Vote(1, "TST-B", TipoVotacao.Favor);
            tooLong.Nome = new String('x', 101);
            // The first vote in the failing list is valid, so finding Abstencao still stored shows
            // the save is all or nothing, including the removal of old votes.
            Assert.ThrowsAny<Exception>(() => db.saveVotacao(new List<Votacao> { Vote(1, "TST-A", TipoVotacao.Contra), tooLong }));
            Assert.Equal("TST-A:Abstencao", Votes(1));
        }

        [Fact]
        public void AnAbsenceVoteDropsTheUnitFromTheAttendance()
        {
            AddUnits();

            // Saving an Ausencia vote also records the unit as absent, which drops TST-B from the
            // attendance.
            db.saveVotacao(new List<Votacao> { Vote(1, "TST-A", TipoVotacao.Favor), Vote(1, "TST-B", TipoVotacao.Ausencia) });

            Assert.Equal("TST-A:Favor,TST-B:Ausencia", Votes(1));
            Assert.Equal(new[] { "TST-A" }, Present());
        }

        [Fact]
        public void ReadingVotesGivesTheTypeAndOnlyTheItemsVotes()
        {
            // Vote type is stored as its integer value; the item 3 row is there to prove
            // retrieveVotacao filters by item.
            Exec(Internal, "INSERT INTO `votacao` VALUES (?, ?, ?, ?, ?, ?, ?, ?), (?, ?, ?, ?, ?, ?, ?, ?)",
                "TST1", Meeting.ToString(), 2, "TST-A", (int)TipoVotacao.Contra, "1 Esq", 3, 125.4,
                "TST1", Meeting.ToString(), 3, "TST-B", (int)TipoVotacao.Favor, "1 Dto", 2, 74.5);

            List<Votacao> votes = db.retrieveVotacao("TST1", Meeting.ToString(), 2);

            Votacao vote = Assert.Single(votes);
            Assert.Equal(TipoVotacao.Contra, vote.TipoVoto);
            Assert.Equal(new[] { "TST-A", "1 Esq" }, new[] { vote.CodFraccao, vote.Nome });
            Assert.Equal(3, vote.NVotos);
            Assert.Equal(125.4, vote.Permilagem, 6);
            Assert.Equal(2, vote.PontoTrabalho);
        }

        [Fact]
        public void ClearingAnItemRemovesItsVotesAndTheMeetingsAbsences()
        {
            AddUnits();
            List<Votacao> item1 = new List<Votacao> { Vote(1, "TST-A", TipoVotacao.Favor), Vote(1, "TST-B", TipoVotacao.Ausencia) };
            db.saveVotacao(item1);
            db.saveVotacao(new List<Votacao> { Vote(2, "TST-A", TipoVotacao.Contra) });

            // Deleting the item 1 list removes only item 1's votes, yet also lifts TST-B's
            // absence, so both units are present again.
            db.deleteVotacao(item1);

            Assert.Equal("", Votes(1));
            Assert.Equal("TST-A:Contra", Votes(2));
            Assert.Equal(new[] { "TST-A", "TST-B" }, Present());
        }

        [Fact]
        public void MarkingAUnitAbsentTwiceLeavesOneRowAndDropsItFromTheAttendance()
        {
            AddUnits();

            db.insertAusencia("TST1", Meeting.ToString(), "TST-A");
            db.insertAusencia("TST1", Meeting.ToString(), "TST-A");

            Assert.Equal(1L, Convert.ToInt64(Exec(Internal, "SELECT COUNT(*) FROM `ausencia` WHERE `codcondominio` = ?", "TST1")));
            Assert.Equal(new[] { "TST-B" }, Present());
        }
    }
}
