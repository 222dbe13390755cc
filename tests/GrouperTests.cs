/*
 * Tests Grouper's rules on stays read and prepared as the program does (parseRec, then
 * SetStamData): each decision key, the MDC lookup, the episode merge, the choice of the winning
 * visit and the walk with and without trace.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

namespace DORDENEX.Casemix360.DRGGrouper.Tests
{
    /// <summary>
    /// Each test gets fresh Codes and logic built from the sample files, since xUnit makes a new
    /// instance for each test. Reading still goes through the static fields that Sample.Read
    /// resets.
    /// </summary>
    public class GrouperTests
    {
        /// <summary>
        /// The episode's stay row has a blank record id, then 1, episode 5001, gender 2 and age 67.
        /// The visits come from the episode rows each test passes.
        /// </summary>
        private const string Episode = ",1,5001,2,67,6,1,6,,1,1\n";

        private readonly Codes codes = Sample.Codes();
        private readonly Dictionary<string, DecisionNode> logic;

        public GrouperTests()
        {
            // This is built in the constructor rather than in a field initializer, because an
            // initializer cannot read the instance field codes.
            logic = Sample.Logic(codes);
        }

        /// <summary>
        /// Sample.Stay grouped once, so its MDC and derived codes are set.
        /// </summary>
        private Stam Grouped(string stay, string diagnoses, string procedures = "")
        {
            Stam stam = Sample.Stay(diagnoses, procedures, stay);
            // SetStamData has to run first, because keys such as mdcat and dp test the MDC and
            // derived codes it leaves on the stay.
            Grouper.SetStamData(stam, codes, logic);
            return stam;
        }

        /// <summary>
        /// The stay fields after gender and age feed dl, indm, adm, dd, pt and cr in that order;
        /// for example, '1,70,1,...' passes dl 1 and '1,70,2,...' fails it. A leading minus negates
        /// a group. Age 'lt' passes at the limit itself: 18 passes and 19 fails. For dd, 27 reads
        /// as R and 13 as E. DN40 passes dcat 12MA01 for gender 1 but 13MA01 for gender 2. Icd '-'
        /// holds for DX999 and not for DI219.
        /// </summary>
        [Theory]
        [InlineData("<dcat g='05MA01' />", "1,70,4,1,5,,1,1", "A,DI219", "", true)]
        [InlineData("<dcat g='-05MA01' />", "1,70,4,1,5,,1,1", "A,DI219", "", false)]
        [InlineData("<dcat g='12MA01' />", "1,70,4,1,5,,1,1", "A,DN40", "", true)]
        [InlineData("<dcat g='13MA01' />", "2,70,4,1,5,,1,1", "A,DN40", "", true)]
        [InlineData("<dcat g='12MA01' />", "2,70,4,1,5,,1,1", "A,DN40", "", false)]
        [InlineData("<pd g='PD01' />", "1,70,4,1,5,,1,1", "A,DI639", "", true)]
        [InlineData("<or g='Y' />", "1,70,4,1,5,,1,1", "A,DI48", "P,KFNA00", true)]
        [InlineData("<or g='N' />", "1,70,4,1,5,,1,1", "A,DI48", "P,KFNA00", false)]
        [InlineData("<or g='Y' />", "1,70,4,1,5,,1,1", "A,DI48 B,DZ950", "", true)]
        [InlineData("<proc g='PP01' />", "1,70,4,1,5,,1,1", "A,DI48", "P,KFNA00", true)]
        [InlineData("<proc g='PP02' />", "1,70,4,1,5,,1,1", "A,DI48", "P,KFNC00 P,KFND00", true)]
        [InlineData("<proc g='-PP01' />", "1,70,4,1,5,,1,1", "A,DI48", "P,KFNA00", false)]
        [InlineData("<dp g='CC01' />", "1,70,4,1,5,,1,1", "A,DI219 B,DE110", "", true)]
        [InlineData("<dp g='CC01' />", "1,70,4,1,5,,1,1", "A,DI219 B,DJ449", "", true)]
        [InlineData("<dp g='CC01' />", "1,70,4,1,5,,1,1", "A,DI219", "", false)]
        [InlineData("<age g='65' c='ge' />", "1,65,4,1,5,,1,1", "A,DI219", "", true)]
        [InlineData("<age g='65' c='ge' />", "1,64,4,1,5,,1,1", "A,DI219", "", false)]
        [InlineData("<age g='18' c='lt' />", "1,18,4,1,5,,1,1", "A,DI219", "", true)]
        [InlineData("<age g='18' c='lt' />", "1,19,4,1,5,,1,1", "A,DI219", "", false)]
        [InlineData("<cp g='ALT1' />", "1,70,4,1,5,,1,1", "A,DI48 B,DI10", "", true)]
        [InlineData("<cp g='-ALT1' />", "1,70,4,1,5,,1,1", "A,DI48 B,DI10", "", false)]
        [InlineData("<dd g='R' />", "1,70,4,1,5,27,1,1", "A,DI219", "", true)]
        [InlineData("<dd g='E' />", "1,70,4,1,5,13,1,1", "A,DI219", "", true)]
        [InlineData("<dd g='R' />", "1,70,4,1,5,13,1,1", "A,DI219", "", false)]
        [InlineData("<sex g='F' />", "2,70,4,1,5,,1,1", "A,DI219", "", true)]
        [InlineData("<sex g='F' />", "1,70,4,1,5,,1,1", "A,DI219", "", false)]
        [InlineData("<sp g='TL01' />", "1,70,4,1,5,,1,1", "A,DI48", "T,ZZ0150", true)]
        [InlineData("<sp g='TL01' />", "1,70,4,1,5,,1,1", "A,DI48 T,DZ951", "T,KFNE00", true)]
        [InlineData("<sp g='TL01' />", "1,70,4,1,5,,1,1", "A,DI48", "", false)]
        [InlineData("<dl g='1' />", "1,70,1,1,5,,1,1", "A,DI219", "", true)]
        [InlineData("<dl g='1' />", "1,70,2,1,5,,1,1", "A,DI219", "", false)]
        [InlineData("<adm g='=5' />", "1,70,4,1,5,,1,1", "A,DI219", "", true)]
        [InlineData("<adm g='&lt;&gt;5' />", "1,70,4,1,5,,1,1", "A,DI219", "", false)]
        [InlineData("<adm g='&lt;=5' />", "1,70,4,1,5,,1,1", "A,DI219", "", true)]
        [InlineData("<adm g='&gt;=5' />", "1,70,4,1,5,,1,1", "A,DI219", "", true)]
        [InlineData("<adm g='&lt;5' />", "1,70,4,1,5,,1,1", "A,DI219", "", false)]
        [InlineData("<adm g='&gt;5' />", "1,70,4,1,5,,1,1", "A,DI219", "", false)]
        [InlineData("<adm g='&lt;-6' />", "1,70,4,1,5,,1,1", "A,DI219", "", true)]
        [InlineData("<adm g='==5' />", "1,70,4,1,5,,1,1", "A,DI219", "", false)]
        [InlineData("<indm g='2' />", "1,70,4,2,5,,1,1", "A,DI219", "", true)]
        [InlineData("<pt g='2' />", "1,70,4,1,5,,2,1", "A,DI219", "", true)]
        [InlineData("<cr g='3' />", "1,70,4,1,5,,1,3", "A,DI219", "", true)]
        [InlineData("<icd g='-' />", "1,70,4,1,5,,1,1", "A,DX999", "", true)]
        [InlineData("<icd g='-' />", "1,70,4,1,5,,1,1", "A,DI219", "", false)]
        [InlineData("<icd g='Y' />", "1,70,4,1,5,,1,1", "A,DI219", "", true)]
        [InlineData("<mdcat g='05' />", "1,70,4,1,5,,1,1", "A,DI219", "", true)]
        [InlineData("<mdcat g='05' />", "1,70,4,1,5,,1,1", "A,DX999", "", false)]
        public void DecisiontreeTestsTheStayAgainstTheCondition(string condition, string stay, string diagnoses, string procedures, bool expected)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(condition);
            // For adm the operator is part of the value. With an admission field of 5, '=5', '<=5'
            // and '>=5' pass, while '<>5', '<5', '>5' and '==5' fail.
            Assert.Equal(expected, Grouper.decisiontree(Parser.extractDecision(doc.DocumentElement, codes), Grouped(stay, diagnoses, procedures), codes, "1"));
        }

        [Fact]
        public void DecisiontreeLeavesTheNodesOwnCategoryForTheNextStay()
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<dcat g='12MA01' />");
            Dictionary<string, Decision> node = Parser.extractDecision(doc.DocumentElement, codes);
            // A gender 1 stay with DN40 falls in 12MA01 and passes. The same node then fails for
            // gender 2, whose DN40 falls in 13MA01.
            Assert.True(Grouper.decisiontree(node, Grouped("1,70,4,1,5,,1,1", "A,DN40"), codes, "1"));
            Assert.False(Grouper.decisiontree(node, Grouped("2,70,4,1,5,,1,1", "A,DN40"), codes, "1"));
        }

        /// <summary>
        /// DN40 goes to MDC 12 for gender 1, 13 for gender 2 and 98 for gender 0. A code outside
        /// the tables, or a stay with no A row, gives -1. DR074 with T DZ035 gives 5, because the
        /// principal is first replaced by DI219, as ParserTests shows.
        /// </summary>
        [Theory]
        [InlineData("1", "A,DI219", 5)]
        [InlineData("1", "A,DN40", 12)]
        [InlineData("2", "A,DN40", 13)]
        [InlineData("0", "A,DN40", 98)]
        [InlineData("1", "A,DX999", -1)]
        [InlineData("1", "B,DI219", -1)]
        [InlineData("2", "A,DR074 T,DZ035", 5)]
        public void SetMDCTakesTheMDCOfThePrincipalDiagnosisCategory(string gender, string diagnoses, int mdc)
        {
            Assert.Equal(mdc, Grouped(gender + ",70,4,1,5,,1,1", diagnoses).MDC);
        }

        /// <summary>
        /// Visit 11's BDiag gains visit 12's A and B codes, and visit 12's gains visit 11's A code.
        /// Visit 13's T diagnosis, DZ951, reaches no other visit. Every visit's AllProc gets all
        /// the episode's procedures: KFNA00 from visit 13 and ZZ0150 from visit 11.
        /// </summary>
        [Theory]
        [InlineData("11,A,DI48\n12,A,DI219\n12,B,DJ449\n", "1,5001,11\n1,5001,12\n",
            "11 DI219,DJ449 ZZ0150|12 DJ449,DI48 ZZ0150")]
        [InlineData("11,A,DI48\n12,A,DI219\n12,B,DJ449\n13,A,DN40\n13,T,DZ951\n", "1,5001,11\n1,5001,12\n1,5001,13\n",
            "11 DI219,DN40,DJ449 KFNA00,ZZ0150|12 DJ449,DN40,DI48 KFNA00,ZZ0150|13 DI219,DJ449,DI48 KFNA00,ZZ0150")]
        public void SetForlDataGivesEachVisitTheOtherVisitsCodes(string diagnoses, string episodes, string expected)
        {
            string procedures = "11,T,ZZ0150\n13,P,KFNA00\n";
            Stam episode = Sample.Read("forl", Episode, diagnoses, procedures, episodes).Single();
            Grouper.SetStamData(episode, codes, logic);
            // The episode Stam itself is visit 11, so it is listed before its siblings.
            var visits = new[] { episode }.Concat(episode.Siblings);
            Assert.Equal(expected, string.Join("|", visits.Select(visit => visit.Recordid + " " + string.Join(",", visit.BDiag) + " " + string.Join(",", visit.AllProc))));
        }

        /// <summary>
        /// The last field is the flag. In the first case, visit 11 (05MA02 at 6.0000) takes 1 and
        /// visit 12 (05MA05 at 11.0000) takes 0. In the second case both visits group alike, and
        /// the later one, 12, takes the 1.
        /// </summary>
        [Theory]
        [InlineData("11,A,DI219\n11,B,DJ449\n12,A,DI48\n", ",11,1,5001,05MA02,05,0,6.0000,,1", ",12,1,5001,05MA05,05,0,11.0000,,0")]
        [InlineData("11,A,DI48\n12,A,DI48\n", ",11,1,5001,05MA05,05,0,11.0000,,0", ",12,1,5001,05MA05,05,0,11.0000,,1")]
        public void PerformGroupingFlagsTheHighestRatedVisitAndTheLastOnATie(string diagnoses, string first, string second)
        {
            Stam episode = Sample.Read("forlcalc", Episode, diagnoses, "", "1,5001,11\n1,5001,12\n").Single();
            var lines = new List<string>();
            // This overload hands each result line to the first callback; the two calculation
            // callbacks are ignored here.
            Grouper.SetStamData(episode, codes, logic, lines.Add, calc => { }, calc => { });
            Assert.Equal(new[] { first, second }, lines);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void StepThroughRulesEndsAtTheLeafAndTracesThePathWhenAsked(bool trace)
        {
            // Stay 7, gender 1 with DN40, walks from the root node 1016606 to the leaf 12MA01.
            Stam stay = Grouped("1,40,2,1,2,,1,1", "A,DN40");
            // The trace settings are static on Utility. The path is in a fresh folder, so a file
            // there can only come from this walk, and finally resets TraceMethod so later tests do
            // not trace.
            Utility.traceFilepath = Path.Combine(Sample.NewFolder(), "trace.txt");
            Utility.TraceMethod = trace;
            try
            {
                Assert.Equal("12MA01", Grouper.StepThroughRules(logic, logic["1016606"], stay, codes).Drg);
            }
            finally
            {
                Utility.TraceMethod = false;
            }
            // With trace on, the walk is one line: the record id, then each node's id, key, value
            // and T or F, split by '|'. With trace off, no file is made.
            string[] expected = trace ? new[] { "|RecId: 7 Node:1016606,ICD:-,F:|Node:1002,MDC:05,F:|Node:1020,MDC:12,T:|Node:1021,DGCAT:12MA01,T:|" } : new string[0];
            Assert.Equal(expected, File.Exists(Utility.traceFilepath) ? File.ReadAllLines(Utility.traceFilepath) : new string[0]);
        }
    }
}
