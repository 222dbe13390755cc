/*
 * Tests Parser's rules: how a diagram condition becomes a decision, and the rewrites that run on a
 * stay before its walk (variable values, counting codes and the principal diagnosis replacement),
 * against the sample logic's codes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Xunit;

namespace DORDENEX.Casemix360.DRGGrouper.Tests
{
    public class ParserTests
    {
        /// <summary>
        /// A stay's code lists as parseRec fills them: the first diagnosis is the principal one.
        /// </summary>
        private static Stam Visit(string diagnoses, string pproc = "", string tproc = "", string tdiag = "")
        {
            Func<string, List<string>> codes = text => text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            Stam stam = new Stam { ADiag = codes(diagnoses)[0], BDiag = codes(diagnoses).Skip(1).ToList(), PProc = codes(pproc), TProc = codes(tproc), TDiag = codes(tdiag) };
            stam.AllDiag = codes(diagnoses).Concat(stam.TDiag).ToList();
            stam.AllProc = stam.PProc.Concat(stam.TProc).ToList();
            return stam;
        }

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
            Assert.Equal(expected, decision == null ? null : decision.Keys.Single() + " " + decision.Values.Single().code + " " + string.Join(",", decision.Values.Single().value.OrderBy(value => value)));
        }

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
        [InlineData("DI219 DJ449", "", "", "", "CC01")]
        [InlineData("DI219 DI251", "", "", "", "")]
        [InlineData("DZ000", "KFNC00 KFND00", "", "", "PP02")]
        [InlineData("DZ000", "KFNC00", "", "", "")]
        [InlineData("DZ000", "", "KFNE00", "DZ951", "TL01")]
        [InlineData("DZ000", "", "KFNE00", "", "")]
        [InlineData("DE100", "KFNA00", "", "", "CR01")]
        [InlineData("DE100", "KFNA00 KFNA00 KFNA00", "", "", "")]
        public void ProcCountingCodesPassesTheCodesWhoseCountHolds(string diagnoses, string pproc, string tproc, string tdiag, string expected)
        {
            Stam record = Visit(diagnoses, pproc, tproc, tdiag);
            Codes codes = Sample.Codes();
            Parser.ProcCountingCodes(record, codes.CCList, codes.DGPropReversed);
            Assert.Equal(expected, string.Join(" ", record.CountingCodeVarVals));
        }

        [Theory]
        [InlineData("DR074", "DZ035", "DI219")]
        [InlineData("DR074", "", "DR074")]
        [InlineData("DI219", "DZ035", "DI219")]
        public void ProcReplaceDiagReplacesThePrincipalDiagnosisThroughAnAdditionalOne(string adiag, string tdiag, string expected)
        {
            Codes codes = Sample.Codes();
            Stam record = Visit(adiag, tdiag: tdiag);
            Parser.procReplaceDiag(record, codes.ReplaceDiags, codes.ReplaceDiagsParent);
            Assert.Equal(expected, record.ADiag);
        }
    }
}
