/*
 * Tests Parser's rules: how a diagram condition becomes a decision, and the rewrites that run on a
 * stay before its walk (variable values, counting codes and the principal diagnosis replacement),
 * against the sample logic's codes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Xunit;

namespace DORDENEX.Casemix360.DRGGrouper.Tests
{
    public class ParserTests
    {
        /// <summary>
        /// Keys are upper-cased and renamed. Sex becomes SEX, with M, F and '-' as 1, 2 and 3 and
        /// anything else as 0. Age becomes AGELIM with the limit as its value, negated for 'lt'. Cp
        /// becomes DGALT with the group's codes as values, and the minus is kept only in the code.
        /// An unknown group gives no values, and an unknown tag gives no decision.
        /// </summary>
        [Theory]
        [InlineData("<sex g='M' />", "SEX M 1")]
        [InlineData("<sex g='F' />", "SEX F 2")]
        [InlineData("<sex g='-' />", "SEX - 3")]
        [InlineData("<sex g='X' />", "SEX X 0")]
        [InlineData("<age g='65' c='lt' />", "AGELIM 65 -65")]
        [InlineData("<AGE g='65' c='ge' />", "AGELIM 65 65")]
        [InlineData("<cp g='-ALT1' />", "DGALT -ALT1 DI10,DI109")]
        [InlineData("<cp g='ALT9' />", "DGALT ALT9 ")]
        [InlineData("<xx g='1' />", null)]
        public void ExtractDecisionGivesTheConditionsKeyCodeAndValues(string condition, string expected)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(condition);
            Dictionary<string, Decision> decision = Parser.extractDecision(doc.DocumentElement, Sample.Codes());
            // The values are sorted, since their order is not fixed.
            Assert.Equal(expected, decision == null ? null : decision.Keys.Single() + " " + decision.Values.Single().code + " " + string.Join(",", decision.Values.Single().value.OrderBy(value => value)));
        }

        /// <summary>
        /// Rule varval0 replaces two X codes with one Y. 'X X A' gives A and Y, a third X is left
        /// as it is, and a single X is not replaced.
        /// </summary>
        [Theory]
        [InlineData("X X A", "A Y")]
        [InlineData("X X X A", "A X Y")]
        [InlineData("X A", "A X")]
        public void ProcessVarValReplacesTheAllowedNumberOfMatches(string codes, string expected)
        {
            Stam record = new Stam();
            Parser.processVarVal(record, new Dictionary<string, List<string>> { { "varval0", new List<string> { "2", "X", "Y" } } }, codes.Split(' ').ToList());
            Assert.Equal(expected, string.Join(" ", record.ExtraVarVals.OrderBy(code => code)));
        }

        [Theory]
        [InlineData("A,DI219 B,DJ449", "", "CC01")]
        [InlineData("A,DI219 B,DI251", "", "")]
        [InlineData("A,DZ000", "P,KFNC00 P,KFND00", "PP02")]
        [InlineData("A,DZ000", "P,KFNC00", "")]
        [InlineData("A,DZ000 T,DZ951", "T,KFNE00", "TL01")]
        [InlineData("A,DZ000", "T,KFNE00", "")]
        [InlineData("A,DE100", "P,KFNA00", "CR01")]
        [InlineData("A,DE100", "P,KFNA00 P,KFNA00 P,KFNA00", "")]
        public void ProcCountingCodesPassesTheCodesWhoseCountHolds(string diagnoses, string procedures, string expected)
        {
            // CC01 needs B DJ449 (DI251 does not count). PP02 needs both KFNC00 and KFND00, and
            // TL01 needs T DZ951 with T KFNE00. CR01 holds for one KFNA00 but not for three.
            Stam record = Sample.Stay(diagnoses, procedures);
            Codes codes = Sample.Codes();
            // A code without an operator comes first and is skipped.
            var ccList = new Dictionary<string, CountingCode> { { "NO01", new CountingCode() } };
            foreach (var pair in codes.CCList)
            {
                ccList.Add(pair.Key, pair.Value);
            }
            Parser.ProcCountingCodes(record, ccList, codes.DGPropReversed);
            Assert.Equal(expected, string.Join(" ", record.CountingCodeVarVals));
        }

        /// <summary>
        /// DR074 with T DZ035 becomes DI219. Without DZ035, or with DI219 as the principal, ADiag
        /// stays as it was.
        /// </summary>
        [Theory]
        [InlineData("A,DR074 T,DZ035", "DI219")]
        [InlineData("A,DR074", "DR074")]
        [InlineData("A,DI219 T,DZ035", "DI219")]
        public void ProcReplaceDiagReplacesThePrincipalDiagnosisThroughAnAdditionalOne(string diagnoses, string expected)
        {
            Codes codes = Sample.Codes();
            // A rule of another principal diagnosis with the same additional one comes first.
            codes.ReplaceDiags.Insert(0, new ReplaceDiag { adiag = "DR075", tdiag = "DZ035", rdiag = "DX999" });
            Stam record = Sample.Stay(diagnoses);
            // The inserted DR075 rule shares DZ035 but is passed over, so only a rule for the
            // stay's own principal applies.
            Parser.procReplaceDiag(record, codes.ReplaceDiags, codes.ReplaceDiagsParent);
            Assert.Equal(expected, record.ADiag);
        }
    }
}
