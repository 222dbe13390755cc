/*
 * Tests the readers behind every run: ForlReader.GetRecId, DataLoad's one-row lookahead over the
 * diagnosis and procedure files, parseRec in each grouping type and DataLoad.LoadGroupCodes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace DORDENEX.Casemix360.DRGGrouper.Tests
{
    /// <summary>
    /// The reads here go through static state in DataLoad and Utility: the lookahead keys and rows,
    /// and the Utility.groupingType that Sample.Read sets. Each test therefore clears or sets that
    /// state before it reads.
    /// </summary>
    public class DataLoadTests
    {
        /// <summary>
        /// Wraps text in a UTF-8 stream, so the readers can be fed from strings without files.
        /// </summary>
        private static StreamReader Reader(string text)
        {
            return new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(text)));
        }

        /// <summary>
        /// Each call is written as the episode fields, then '=' and the expected id. For the first
        /// file, the calls for 1,5001 give 11, then 12, then an empty string once that episode's
        /// rows are used up. After that, 2,6001 gives 21 and then an empty string. The second file
        /// shows the empty string also comes back at the end of the file.
        /// </summary>
        [Theory]
        [InlineData("1,5001,11\n1,5001,12\n2,6001,21\n", "1,5001=11 1,5001=12 1,5001= 2,6001=21 2,6001=")]
        [InlineData("1,5001,11\n", "1,5001=11 1,5001=")]
        public void GetRecIdGivesAnEpisodesRecordIdsInTurnThenBlank(string file, string calls)
        {
            ForlReader reader = new ForlReader(Reader(file));
            // The calls share one reader and run in the given order, so each result depends on the
            // rows the earlier calls consumed.
            foreach (string call in calls.Split(' '))
            {
                string[] episode = call.Split('=')[0].Split(',');
                // An empty expected part, as in '1,5001=', makes the call expect an empty string.
                Assert.Equal(call.Split('=')[1], reader.GetRecId(episode[0], episode[1]));
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void OrigLookupsTakeARecordsRowsAndKeepTheNextOneBuffered(bool diagnoses)
        {
            // Both lookahead keys are cleared, so a row buffered by an earlier read is not taken
            // for record 5.
            DataLoad.LastLoadedDiagRowKey = DataLoad.LastLoadedProcKey = null;
            // Record 5 has two rows, the second with a padded code, and record 7 has one. The
            // expected 'BX2' shows the code comes back trimmed.
            StreamReader rows = Reader("5,A,X1\n5,B, X2 \n7,A,X3\n");
            Func<string, string> lookup = key => string.Join(" ", diagnoses
                ? DataLoad.GetDiagOrig(rows, key).Select(row => row.Type + row.Code)
                : DataLoad.GetProcOrig(rows, key).Select(row => row.Type + row.Code));

            // Asking for 5 reads on to record 7's row, which stays buffered. Then 6 gets nothing,
            // 7 is served from the buffer, and 8 finds the end of the file and gets nothing.
            Assert.Equal("AX1 BX2", lookup("5"));
            Assert.Equal("", lookup("6"));
            Assert.Equal("AX3", lookup("7"));
            Assert.Equal("", lookup("8"));
        }

        /// <summary>
        /// The rec type yields only the six stays. Forlcalcrec adds the episode as record 11 with
        /// visit 12 as its sibling, shown as '11+12'.
        /// </summary>
        [Theory]
        [InlineData("rec", "1 2 3 4 5 6")]
        [InlineData("forlcalcrec", "1 2 3 4 5 6 11+12")]
        public void ParseRecYieldsTheStaysOfItsGroupingType(string groupingType, string expected)
        {
            List<Stam> stays = Sample.Read(groupingType, Sample.Stays, Sample.Diagnoses, Sample.Procedures, Sample.Episodes);
            // A stay whose Siblings is null counts as having none.
            Assert.Equal(expected, string.Join(" ", stays.Select(stay => stay.Recordid + string.Concat((stay.Siblings ?? new List<Stam>()).Select(visit => "+" + visit.Recordid)))));
        }

        /// <summary>
        /// Stay 5 has two A rows. ADiag is the first, DR074, and AllDiag lists it before the B and
        /// T codes, while the second A row, DI48, is in neither. AllProc puts the P code before the
        /// T code, against file order.
        /// </summary>
        [Fact]
        public void ParseRecSplitsAStaysRowsByType()
        {
            Stam stay = Sample.Read("rec", "5,,,2,30,1,1,1,,1,1\n", "5,B,DE110\n5,T,DZ035\n5,A,DR074\n5,A,DI48\n", "5,T,ZZ0150\n5,P,KFNA00\n")[0];
            Assert.Equal("DR074", stay.ADiag);
            Assert.Equal(new[] { "DR074", "DE110", "DZ035" }, stay.AllDiag);
            Assert.Equal(new[] { "KFNA00", "ZZ0150" }, stay.AllProc);
        }

        /// <summary>
        /// In forl reading, the episode becomes one Stam for its first visit, 11, with that visit's
        /// A diagnosis and T procedure and an AllDiag that is still empty. Visit 12 is its sibling,
        /// taking its episode id and age 67 from the episode's stay row and its diagnoses from its
        /// own A and B rows.
        /// </summary>
        [Fact]
        public void ParseRecTurnsAnEpisodeIntoItsVisits()
        {
            Stam episode = Sample.Read("forl", Sample.Stays, Sample.Diagnoses, Sample.Procedures, Sample.Episodes).Single();
            Assert.True(episode.IsForl);
            Assert.Equal(11, episode.Recordid);
            Assert.Equal("DI48", episode.ADiag);
            Assert.Equal(new[] { "ZZ0150" }, episode.TProc);
            Assert.Empty(episode.AllDiag);

            Stam visit = Assert.Single(episode.Siblings);
            Assert.Equal(12, visit.Recordid);
            Assert.Equal("5001", visit.Episodeid);
            Assert.Equal(67, visit.Age);
            Assert.Equal("DI219", visit.ADiag);
            Assert.Equal(new[] { "DJ449" }, visit.BDiag);
            Assert.Equal(2, visit.Diag.Count);
        }

        [Fact]
        public void LoadGroupCodesBuildsTheTables()
        {
            // A unique name beside the assembly keeps this file apart from Groupcodes.json and
            // from other runs. The single-quoted JSON is read as written.
            string name = "groupcodes-" + Guid.NewGuid().ToString("N") + ".json";
            File.WriteAllText(Utility.GetPathFromAssembly(name), @"{
                'Metadata': { 'Name': 'T', 'Version': '9' },
                'Counting_codes': {
                    'R': [ { 'count_at_least_range': '1', 'elements': [ [ 'D100-D125' ], [ 'A1,A2' ], [ 'B1' ], [ 'C1', 'C2' ] ] } ],
                    'N': [ { 'count_at_least': '1' }, { 'count_as_tproc': '', 'elements': [ '[K1]' ] } ]
                },
                'ReplaceVarvals': [
                    { 'elements': { 'repeat': '1', 'find_code': 'F1', 'replace_code': 'R1' } },
                    { 'elements': { 'repeat': '2', 'find_code': 'F2', 'replace_code': 'R2' } }
                ],
                'ReplaceDiags': [
                    { 'elements': { 'adiag': 'A', 'tdiag': [ 'T1', 'T2' ], 'replace_code': 'X' } },
                    { 'elements': { 'adiag': 'A', 'tdiag': [ 'T3' ], 'replace_code': 'Y' } },
                    { 'elements': { 'adiag': 'B', 'tdiag': [ 'T4' ], 'replace_code': 'Z' } },
                    { 'elements': { 'adiag': 'A', 'tdiag': [ 'T5' ], 'replace_code': 'W' } }
                ],
                'GROUP_CODES': {
                    'DGALT': {}, 'DGCAT': {}, 'DGPROP': {}, 'PDGPROP': {}, 'TILL': {},
                    'POR': { 'G': [ 'a' ] }, 'DOR': { 'G': [ 'b' ], 'H': [ 'c' ] },
                    'PROCPROP': { 'P1': [ 'k' ], 'P2': [ 'k' ] },
                    'ICD': { 'I': [ 'd1', 'd2' ], 'J': [ 'd3' ] }
                }
            }");
            Codes codes = DataLoad.LoadGroupCodes(name);
            // The file is removed before the asserts, so a failing assert leaves nothing behind.
            File.Delete(Utility.GetPathFromAssembly(name));

            // OR joins POR and DOR by group: G gets 'a' from POR and 'b' from DOR. The test does
            // not fix their order, so it sorts them.
            Assert.Equal(new[] { "a", "b" }, codes.OR["G"].OrderBy(code => code));
            Assert.Equal(new[] { "c" }, codes.OR["H"]);
            // The element's shape picks its type. One string with a dash gives a range, one string
            // with commas or several strings give an array, and one plain string gives a single
            // value.
            Assert.Equal(new[] { typeof(MultiValueRangeElement), typeof(ArrayRangeElement), typeof(SingleValueRangeElement), typeof(ArrayRangeElement) }, codes.CCList["R"].RangeElements.Select(element => element.GetType()));
            Assert.True(codes.CCList["R"].RangeElements[1].Matches("A2"));
            // Of N's two objects, the one with only count_at_least becomes the code's Operator and
            // adds no counter. The count_as_tproc object becomes the one counter, with the
            // brackets stripped from '[K1]'.
            Counter counter = Assert.Single(codes.CCList["N"].Elements);
            Assert.Equal("count_at_least", codes.CCList["N"].Operator.Key);
            Assert.Equal("count_as_tproc", counter.CountOperator.Key);
            Assert.Equal(new[] { "K1" }, counter.CounterElements);
            // Varval rules are keyed by position and hold the repeat, find and replace codes in
            // that order.
            Assert.Equal(new[] { "varval0", "varval1" }, codes.Varval.Keys);
            Assert.Equal(new[] { "2", "F2", "R2" }, codes.Varval["varval1"]);
            // The parent list drops an adiag equal to the one before it, so A, A, B, A gives A, B,
            // A. ReplaceDiags gets one rule for each tdiag.
            Assert.Equal(new[] { "A", "B", "A" }, codes.ReplaceDiagsParent);
            Assert.Equal(new[] { "T1 X", "T2 X", "T3 Y", "T4 Z", "T5 W" }, codes.ReplaceDiags.Select(rule => rule.tdiag + " " + rule.rdiag));
            // ProcPropReversed maps each code back to every property that lists it: P1 and P2 for
            // 'k'.
            Assert.Equal(new[] { "P1", "P2" }, codes.ProcPropReversed["k"]);
            // ICD is keyed by the codes of all groups, not by the group names.
            Assert.Equal(new[] { "d1", "d2", "d3" }, codes.ICD.Keys);
        }
    }
}
