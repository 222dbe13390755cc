/*
 * Test helpers: the example input (six stays with their own record id and one episode of visits
 * 11 and 12), the sample logic that the build puts beside Grouper.exe, stays read through
 * DataLoad.parseRec from files a test writes, and Grouper.exe run as a mono child process in a
 * folder of its own, since DataLoad, LegacyThreadHandler and Utility keep one run's state in
 * static fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;

namespace DORDENEX.Casemix360.DRGGrouper.Tests
{
    internal static class Sample
    {
        public const string Stays = "1,,,1,70,4,1,4,,1,1\n2,,,2,55,3,1,3,,1,1\n3,,,1,40,2,1,2,,1,1\n4,,,2,80,5,1,5,,1,1\n5,,,2,30,1,1,1,,1,1\n6,,,1,50,2,1,2,,1,1\n,1,5001,2,67,6,1,6,,1,1\n";
        public const string Diagnoses = "1,A,DI219\n1,B,DE110\n2,A,DI48\n3,A,DN40\n4,A,DI639\n5,A,DR074\n5,T,DZ035\n6,A,DX999\n11,A,DI48\n12,A,DI219\n12,B,DJ449\n";
        public const string Procedures = "2,P,KFNA00\n2,P,KFNB00\n11,T,ZZ0150\n";
        public const string Episodes = "1,5001,11\n1,5001,12\n";

        /// <summary>
        /// The rec lines of the six stays, worked through the sample tree by hand.
        /// </summary>
        public static readonly string[] RecLines =
        {
            "1,,,,05MA02,05,0,6.0000,,",
            "2,,,,05PR04,05,0,2.0000,,",
            "3,,,,12MA01,12,0,12.0000,,",
            "4,,,,01MA01,01,0,18.0000,,",
            "5,,,,05MA01,05,0,9.0000,,",
            "6,,,,99MA01,,1,1.0000,,",
        };

        public static string ExeFolder => Path.GetDirectoryName(typeof(Parser).Assembly.Location);

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "grouper-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Writes the example input into a new folder as stam.csv, diag.csv, proc.csv and forl.csv.
        /// </summary>
        public static string InputFolder(string stays = Stays)
        {
            string folder = NewFolder();
            File.WriteAllText(Path.Combine(folder, "stam.csv"), stays);
            File.WriteAllText(Path.Combine(folder, "diag.csv"), Diagnoses);
            File.WriteAllText(Path.Combine(folder, "proc.csv"), Procedures);
            File.WriteAllText(Path.Combine(folder, "forl.csv"), Episodes);
            return folder;
        }

        /// <summary>
        /// Runs Grouper.exe (by default the one beside the tests) under mono in folder, answers its
        /// key waits with Enter and returns what it printed on both streams.
        /// </summary>
        public static string Run(string folder, string args, string exeFolder = null)
        {
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(exeFolder ?? ExeFolder, "Grouper.exe") + "\" " + args)
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (Process process = Process.Start(start))
            {
                process.StandardInput.WriteLine();
                process.StandardInput.Close();
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output + error.Result;
            }
        }

        /// <summary>
        /// The lines of a file that a run wrote, sorted, since the handlers write in completion
        /// order.
        /// </summary>
        public static string[] Lines(string path)
        {
            string[] lines = File.ReadAllLines(path);
            Array.Sort(lines, StringComparer.Ordinal);
            return lines;
        }

        public static Codes Codes()
        {
            return DataLoad.LoadGroupCodes("Groupcodes.json");
        }

        public static Dictionary<string, DecisionNode> Logic(Codes codes)
        {
            XmlDocument diagram = new XmlDocument();
            diagram.Load(Utility.GetPathFromAssembly("diagram.xml"));
            return Parser.extractDecisionTree(diagram, Parser.extractDiagram(diagram), codes);
        }

        /// <summary>
        /// Stay 7 (fields from gender on) with its rows given as "A,DI219 B,DE110", read as a rec
        /// run reads it.
        /// </summary>
        public static Stam Stay(string diagnoses, string procedures = "", string stay = "1,70,4,1,5,,1,1")
        {
            Func<string, string> rows = text => string.Concat(text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(row => "7," + row + "\n"));
            return Read("rec", "7,,," + stay + "\n", rows(diagnoses), rows(procedures))[0];
        }

        /// <summary>
        /// Reads the given files through DataLoad.parseRec as the given grouping type does, with
        /// the lookahead buffers emptied first.
        /// </summary>
        public static List<Stam> Read(string groupingType, string stays, string diagnoses, string procedures, string episodes = null)
        {
            Utility.groupingType = groupingType;
            DataLoad.LastLoadedDiagRowKey = DataLoad.LastLoadedDiagRow = null;
            DataLoad.LastLoadedProcKey = DataLoad.LastLoadedProcRow = null;
            string folder = NewFolder();
            var files = new List<string>();
            foreach (var text in new[] { stays, diagnoses, procedures, episodes })
            {
                if (text != null)
                {
                    files.Add(Path.Combine(folder, files.Count + ".csv"));
                    File.WriteAllText(files[files.Count - 1], text);
                }
            }
            return new List<Stam>(DataLoad.parseRec("", files, null, null));
        }
    }
}
