/*
 * One test for each job the program offers, run the way a user runs it: Grouper.exe under mono
 * with real flags on the example input, reading back what it prints and the files it writes. The
 * single-record job runs in process through IThreadHandler, as its callers do.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DORDENEX.Casemix360.DRGGrouper.ThreadHandler;
using Xunit;

namespace DORDENEX.Casemix360.DRGGrouper.Tests
{
    /// <summary>
    /// Each job runs Grouper.exe as its own process in a new folder, so the relative paths below
    /// resolve against that folder.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Out/out.csv sits in a subfolder the run has to create. Each job adds its own flags to
        /// these inputs.
        /// </summary>
        private const string Inputs = "--instam ./stam.csv --indiag ./diag.csv --inproc ./proc.csv --inforl ./forl.csv --outforl out/out.csv";

        [Fact]
        public void NoArgumentsPrintsTheUsage()
        {
            Assert.Contains("Please provide input file paths as parameter", Sample.Run(Sample.NewFolder(), ""));
        }

        /// <summary>
        /// The first case leaves out --instam, so the message names an empty path followed by the
        /// line break. The other two name the missing diagnosis or procedure file.
        /// </summary>
        [Theory]
        [InlineData("--indiag ./diag.csv --inproc ./proc.csv --outforl out/out.csv", "File does not exist in path \n")]
        [InlineData("--instam ./stam.csv --indiag ./none.csv --inproc ./proc.csv --outforl out/out.csv", "File does not exist in path ./none.csv")]
        [InlineData("--instam ./stam.csv --indiag ./diag.csv --inproc ./none.csv --outforl out/out.csv", "File does not exist in path ./none.csv")]
        public void AMissingInputFileEndsTheRun(string args, string message)
        {
            string folder = Sample.InputFolder();
            string printed = Sample.Run(folder, args);
            Assert.Contains(message, printed);
            // The missing 'Start Processing' line shows the run stops before any grouping.
            Assert.DoesNotContain("Start Processing", printed);
        }

        [Fact]
        public void RecGroupsEachStayWithItsOwnRecordId()
        {
            string folder = Sample.InputFolder();
            // With no --thread flag the multithreaded handler is used. The logic and rate names
            // and versions come from the files beside Grouper.exe.
            string printed = Sample.Run(folder, Inputs);
            Assert.Equal(Sample.RecLines, Sample.Lines(Path.Combine(folder, "out/out.csv")));
            Assert.Contains("DRG Logic Name: Sample DRG logic", printed);
            Assert.Contains("DRG Logic Version: 2026.1", printed);
            Assert.Contains("CasemixDRG Name: Sample rates", printed);
            Assert.Contains("CasemixDRG Version: 2026.1", printed);
            Assert.Contains("Using multithreaded threadhandler", printed);

            // A bare file name is written in the working folder.
            Sample.Run(folder, Inputs.Replace("out/out.csv", "out.csv"));
            Assert.Equal(Sample.RecLines, Sample.Lines(Path.Combine(folder, "out.csv")));
        }

        [Fact]
        public void ForlWritesTheEpisodesHighestRatedVisit()
        {
            string folder = Sample.InputFolder();
            // Forl writes no line for the six stays, only one for the episode: a blank record id
            // and the flagged visit's result, 05MA02 at 6.0000.
            Sample.Run(folder, Inputs + " --Forl");
            Assert.Equal(new[] { ",,1,5001,05MA02,05,0,6.0000,,1" }, Sample.Lines(Path.Combine(folder, "out/out.csv")));
        }

        [Fact]
        public void ForlCalcWritesEachVisitAndTheCodesItWasGroupedWith()
        {
            string folder = Sample.InputFolder();
            // The calc files list what each visit was grouped with after the merge. Visit 11 keeps
            // its A row DI48 and gains visit 12's DI219 and DJ449 as B rows. Both visits carry
            // visit 11's T procedure ZZ0150.
            Sample.Run(folder, Inputs + " --ForlCalc --outcalcdiag calc/diag.csv --outcalcproc calc/proc.csv");
            Assert.Equal(new[] { ",11,1,5001,05MA05,05,0,11.0000,,0", ",12,1,5001,05MA02,05,0,6.0000,,1" }, Sample.Lines(Path.Combine(folder, "out/out.csv")));
            Assert.Equal(new[] { "11,1,5001,A,DI48", "11,1,5001,B,DI219", "11,1,5001,B,DJ449", "12,1,5001,A,DI219", "12,1,5001,B,DI48", "12,1,5001,B,DJ449" }, Sample.Lines(Path.Combine(folder, "calc/diag.csv")));
            Assert.Equal(new[] { "11,1,5001,T,ZZ0150", "12,1,5001,T,ZZ0150" }, Sample.Lines(Path.Combine(folder, "calc/proc.csv")));
        }

        [Fact]
        public void ForlCalcWithoutACalcPathGivesItsMessage()
        {
            string printed = Sample.Run(Sample.InputFolder(), Inputs + " --ForlCalc");
            Assert.Contains("--Forlcalc and --Forlcalcrec commands requires --outcalcdiag file specification to work.", printed);
        }

        [Fact]
        public void ForlCalcRecWritesTheStaysAndEachVisitWithItsRecordIdTwice()
        {
            string folder = Sample.InputFolder();
            Sample.Run(folder, Inputs + " --ForlCalcRec --outcalcdiag calcdiag.csv --outcalcproc calcproc.csv");
            // Each episode line repeats the visit's record id in the first field. The expected
            // list is sorted ordinally, as Sample.Lines sorts.
            var expected = Sample.RecLines.Concat(new[] { "11,11,1,5001,05MA05,05,0,11.0000,,0", "12,12,1,5001,05MA02,05,0,6.0000,,1" }).OrderBy(line => line, StringComparer.Ordinal);
            Assert.Equal(expected, Sample.Lines(Path.Combine(folder, "out/out.csv")));
        }

        [Theory]
        [InlineData("true", "1,,,,05MA02,05,0,6.0000,32000,", false)]
        [InlineData("false", "1,,,,05MA02,05,0,6.0000,,", true)]
        public void TakstFillsTheRateUnlessShowingTariffsIsFalse(string showingTariffs, string firstLine, bool notice)
        {
            // Grouper.exe is copied to a folder of its own, so FileInfo.xml can be rewritten
            // without touching the copy the other tests run.
            string exeFolder = Sample.NewFolder();
            foreach (string file in Directory.GetFiles(Sample.ExeFolder))
            {
                File.Copy(file, Path.Combine(exeFolder, Path.GetFileName(file)));
            }
            File.WriteAllText(Path.Combine(exeFolder, "FileInfo.xml"), "<FileInfo><StandardRateName>Sample rates</StandardRateName><StandardRateVersion>2026.1</StandardRateVersion><ShowingTariffs>" + showingTariffs + "</ShowingTariffs></FileInfo>");
            string folder = Sample.InputFolder();
            string printed = Sample.Run(folder, Inputs + " --takst", exeFolder);
            // ShowingTariffs true puts 32000 in the rate field of stay 1's line. False leaves that
            // field empty and prints the notice.
            Assert.Equal(firstLine, Sample.Lines(Path.Combine(folder, "out/out.csv"))[0]);
            Assert.Equal(notice, printed.Contains("--takst command not possible as tariffs is not enabled in grouper"));
        }

        [Fact]
        public void TraceWritesEachWalkToANewFile()
        {
            string folder = Sample.InputFolder();
            // An old line goes into the trace file first; its absence afterwards shows the run
            // starts the file afresh.
            File.WriteAllText(Path.Combine(folder, "trace.txt"), "an old trace\n");
            Sample.Run(folder, Inputs + " --trace trace.txt");
            var expected = new[]
            {
                "|RecId: 1 Node:1016606,ICD:-,F:|Node:1002,MDC:05,T:|Node:1003,OR:1,F:|Node:1010,DGCAT:05MA01,T:|Node:1011,DGPROP:CC01,T:|",
                "|RecId: 2 Node:1016606,ICD:-,F:|Node:1002,MDC:05,T:|Node:1003,OR:1,T:|Node:1004,PROCPROP:PP01X2,T:|",
                "|RecId: 3 Node:1016606,ICD:-,F:|Node:1002,MDC:05,F:|Node:1020,MDC:12,T:|Node:1021,DGCAT:12MA01,T:|",
                "|RecId: 4 Node:1016606,ICD:-,F:|Node:1002,MDC:05,F:|Node:1020,MDC:12,F:|Node:1030,MDC:13,F:|Node:1040,MDC:01,T:|Node:1041,PDGPROP:PD01,T:|Node:1042,INDLAEG:>=3,T:|Node:1043,AGELIM:65,T:|",
                "|RecId: 5 Node:1016606,ICD:-,F:|Node:1002,MDC:05,T:|Node:1003,OR:1,F:|Node:1010,DGCAT:05MA01,T:|Node:1011,DGPROP:CC01,F:|Node:1012,AGELIM:18,F:|Node:1013,DISCDISP:R,F:|",
                "|RecId: 6 Node:1016606,ICD:-,T:|",
            };
            // There is one line for each stay. Stay 6, with DX999, ends at the root node when its
            // ICD test is true. Lines sorts the result because the multithreaded handler writes in
            // completion order.
            Assert.Equal(expected, Sample.Lines(Path.Combine(folder, "trace.txt")));
        }

        [Theory]
        [InlineData("single", "Using singlethreaded threadhandler")]
        [InlineData("legacy", "Using legacy threadhandler")]
        public void TheOtherThreadHandlersWriteTheSameLines(string handler, string name)
        {
            string folder = Sample.InputFolder();
            // The single and legacy handlers print their own names and write the same sorted lines
            // as the default.
            Assert.Contains(name, Sample.Run(folder, Inputs + " --thread " + handler));
            Assert.Equal(Sample.RecLines, Sample.Lines(Path.Combine(folder, "out/out.csv")));
        }

        [Fact]
        public void PresskeyWaitsForAKeyAfterTheRun()
        {
            // Sample.Run answers the key wait by writing one line to the standard input.
            Assert.Contains("Press a key to exit Casemix360 grouper!", Sample.Run(Sample.InputFolder(), Inputs + " --presskey"));
        }

        [Fact]
        public void ExecuteGroupsOneStayOrOneEpisode()
        {
            Codes codes = Sample.Codes();
            Dictionary<string, DecisionNode> logic = Sample.Logic(codes);
            List<Stam> stays = Sample.Read("forlcalcrec", Sample.Stays, Sample.Diagnoses, Sample.Procedures, Sample.Episodes);
            IThreadHandler handler = ThreadHandlerFactory.CreateThreadHandler();

            // Stays[0] is stay 1, which gives one rate, 05MA02.
            Assert.Equal("05MA02", Assert.Single(handler.Execute(stays[0], codes, logic)).diargmMap.Drg);
            // Stays[6] is the episode, read after the six stays in forlcalcrec order. It returns
            // the main visit 11, then its sibling 12, with the same DRGs as the ForlCalc job.
            var episode = handler.Execute(stays[6], codes, logic);
            Assert.Equal(new[] { "11 05MA05", "12 05MA02" }, episode.Select(rate => rate.visit.Recordid + " " + rate.diargmMap.Drg));
        }

        [Fact]
        public void AnErrorIsLoggedAndTheOtherStaysAreGrouped()
        {
            // Stay 3 has a bad age; stay 9's walk fails on its empty duration and gives no line.
            string folder = Sample.InputFolder(Sample.Stays.Replace("3,,,1,40,", "3,,,1,x,").Replace(",1,5001", "9,,,1,50,,2,3,,1,1\n,1,5001"));
            File.WriteAllText(Path.Combine(folder, "diag.csv"), Sample.Diagnoses.Replace("11,A,", "9,A,DG450\n11,A,"));
            Sample.Run(folder, Inputs);
            string log = File.ReadAllText(Path.Combine(folder, "Grouper.log"));
            // Stay 3's load error is logged, yet its line is still among RecLines; its walk, seen
            // in the trace test, never tests the age.
            Assert.Contains("ERROR DORDENEX.Casemix360.DRGGrouper.Stam - Error in Stam data load for Recordid=3", log);
            Assert.Contains("Error in DRG grouping", log);
            // Stay 9 adds no line, so the output equals an unchanged run's output.
            Assert.Equal(Sample.RecLines, Sample.Lines(Path.Combine(folder, "out/out.csv")));
        }
    }
}
