/*
 * Drives one grouping run from the command line. It checks the input file arguments and sets
 * shared options on Utility. It loads diagram.xml, the group codes and FileInfo.xml, builds the
 * decision tree, reads the patient data and hands it to a thread handler that writes the output
 * and calculation files. Utility options and the thread handler configuration are all set before
 * the handler is created and run. Any exception after the start message is printed and logged, and
 * the program then ends without rethrowing.
 */
using log4net;
using log4net.Config;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Xml;
using DORDENEX.Casemix360.DRGGrouper.ThreadHandler;

namespace DORDENEX.Casemix360.DRGGrouper
{
    class Program
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Set only when --outforl has a value; it is later opened with File.CreateText, which
        /// overwrites an existing file.
        /// </summary>
        private static string OutputFilepath;
        /// <summary>
        /// Main only prints these, after the diagram and group codes load, and never assigns them
        /// itself.
        /// </summary>
        public static string DRGLogicName;
        public static string DRGLogicVersion;
        private static int RecCount;

        static void Main(string[] args)
        {
            // log4net takes its settings from the log4net section of Grouper.exe.config, which
            // writes the error lines to Grouper.log in the working folder.
            GlobalContext.Properties["WorkingFolder"] = Environment.CurrentDirectory;
            XmlConfigurator.Configure();

            string Name = string.Empty;
            string Version = string.Empty;

            List<string> inputFiles = new List<string>();

            // With no arguments at all, usage is shown and the program waits for Enter before
            // exiting.
            if (args.Length == 0)
            {
                Console.WriteLine("Please provide input file paths as parameter");
                Console.WriteLine("Example: ");
                Console.WriteLine("--indiag \"C:\\Data\\diag.in\" --inproc \"C:\\Data\\proc.in\"  --instam \"C:\\Data\\stam.in\" --inforl \"C:\\Data\\forl.in\" --outforl \"C:\\Data\\forl.out\"");
                Console.ReadLine();
                return;
            }

            // Paths are looked up by flag name through Utility.GetFileArguments; --trace serves
            // both as a path here and as an on/off switch further down.
            string stamFilepath = Utility.GetFileArguments("--instam", args);
            string diagFilepath = Utility.GetFileArguments("--indiag", args);
            string procFilepath = Utility.GetFileArguments("--inproc", args);
            string forlFilepath = Utility.GetFileArguments("--inforl", args);
            string forloutFilepath = Utility.GetFileArguments("--outforl", args);
            string traceFilepath = Utility.GetFileArguments("--trace", args);
            string forlOutCalcDiag = Utility.GetFileArguments("--outcalcdiag", args);
            string forlOutCalcProc = Utility.GetFileArguments("--outcalcproc", args);

            // The stam, diag and proc files are required: a null, empty or nonexistent path prints
            // a message, waits for Enter and ends the run. The forl file is optional and is
            // silently skipped when absent.
            if (!string.IsNullOrEmpty(stamFilepath) && File.Exists(stamFilepath))
            {
                // inputFiles keeps the order stam, diag, proc, then forl when present, and
                // ReadPatientData receives it in that order.
                inputFiles.Add(stamFilepath);
            }
            else
            {
                Console.WriteLine("File does not exist in path " + stamFilepath);
                Console.ReadLine();
                return;
            }

            if (!string.IsNullOrEmpty(diagFilepath) && File.Exists(diagFilepath))
            {
                inputFiles.Add(diagFilepath);
            }
            else
            {
                Console.WriteLine("File does not exist in path " + diagFilepath);
                Console.ReadLine();
                return;
            }

            if (!string.IsNullOrEmpty(procFilepath) && File.Exists(procFilepath))
            {
                inputFiles.Add(procFilepath);
            }
            else
            {
                Console.WriteLine("File does not exist in path " + procFilepath);
                Console.ReadLine();
                return;
            }

            if (!string.IsNullOrEmpty(forlFilepath) && File.Exists(forlFilepath))
            {
                inputFiles.Add(forlFilepath);
            }

            // The output directory is created when missing (a bare file name is in the working
            // folder); the file itself is only created when processing starts.
            if (!string.IsNullOrEmpty(forloutFilepath))
            {
                string path = Path.GetDirectoryName(forloutFilepath);
                if (path != "" && !Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                OutputFilepath = forloutFilepath;
            }

            if (!string.IsNullOrEmpty(traceFilepath))
            {
                var tracepath = Path.GetDirectoryName(traceFilepath);
                if (tracepath != "" && !Directory.Exists(tracepath))
                {
                    Directory.CreateDirectory(tracepath);
                }
                // An existing trace file is deleted up front, so no earlier trace is left in
                // place.
                if (File.Exists(traceFilepath))
                {
                    File.Delete(traceFilepath);
                }
                Utility.traceFilepath = traceFilepath;
            }

            // Grouping type defaults to rec. The flags are tested in the order --Rec, --Forl,
            // --ForlCalc, --ForlCalcRec, and the first one present wins, so passing both --Forl
            // and --ForlCalc gives forl. These flags match case-sensitively, unlike --takst and
            // --trace below, which compare lower-cased arguments.
            Utility.groupingType = "rec";
            if (Array.FindIndex(args, row => row == "--Rec") >= 0)
            {
                Utility.groupingType = "rec";
            }
            else if (Array.FindIndex(args, row => row == "--Forl") >= 0)
            {
                Utility.groupingType = "forl";
            }
            else if (Array.FindIndex(args, row => row == "--ForlCalc") >= 0)
            {
                Utility.groupingType = "forlcalc";
                // Only the two calc modes pass the calc-diag and calc-proc paths to
                // Utility.checkForlFiles.
                Utility.checkForlFiles(forlOutCalcDiag, forlOutCalcProc);
            }
            else if (Array.FindIndex(args, row => row == "--ForlCalcRec") >= 0)
            {
                Utility.groupingType = "forlcalcrec";
                Utility.checkForlFiles(forlOutCalcDiag, forlOutCalcProc);
            }
            if (Array.FindIndex(args, row => row.ToLower() == "--takst") >= 0)
            {
                Utility.takst = true;
            }
            if (Array.FindIndex(args, row => row.ToLower() == "--trace") >= 0)
            {
                Utility.TraceMethod = true;
            }

            // Thread handler settings are taken from the arguments here, before
            // ThreadHandlerFactory creates the handler in the processing block.
            Utility.ConfigureThreadHandlerFromArguments(args);

            Console.WriteLine("Start Processing Records. Please wait...");

            try
            {
                
                Stopwatch sw = new Stopwatch();
                sw.Start();

                // Load DiagramXML
                XmlDocument xmlDiagram = new XmlDocument();
                // The one loaded diagram document feeds both the diagram map parse and the
                // decision tree parse below.
                xmlDiagram.Load(Utility.GetPathFromAssembly("diagram.xml"));

                // Parse Diagram.xml to get RowNo, YesPath and StandardRateName
                Dictionary<string, DiagramMap> diagramMap = Parser.extractDiagram(xmlDiagram);

                // Load Groupcodes.json to get Varval,ReplaceDiag
                Codes codeSet = DataLoad.LoadGroupCodes("Groupcodes.json");

                Console.WriteLine("DRG Logic Name: " + DRGLogicName);

                Console.WriteLine("DRG Logic Version: " + DRGLogicVersion);

                // Load FileInfo.xml to get StandardRate Name and StandardRate Version
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.Load(Utility.GetPathFromAssembly("FileInfo.xml"));

                // Only the first StandardRateName and StandardRateVersion elements are read; the
                // name is printed only when non-empty, the version always.
                XmlNodeList StandardRateNameNode = xmlDocument.GetElementsByTagName("StandardRateName");
                if (StandardRateNameNode != null)
                {
                    Name = StandardRateNameNode[0].InnerText;
                }
                XmlNodeList StandardRateVersionNode = xmlDocument.GetElementsByTagName("StandardRateVersion");
                if (StandardRateVersionNode != null)
                {
                    Version = StandardRateVersionNode[0].InnerText;
                }
                if (Name != "")
                {
                    Console.WriteLine("CasemixDRG Name: " + Name);
                }

                // ShowingTariffs overrides the command line: when its text converts to false,
                // --takst is switched off and the notice is printed, even if --takst was never
                // given.
                XmlNodeList tariffDrgNode = xmlDocument.GetElementsByTagName("ShowingTariffs");
                if (tariffDrgNode != null && !Convert.ToBoolean(tariffDrgNode[0].InnerText))
                {
                    Utility.takst = false;
                    Console.WriteLine("--takst command not possible as tariffs is not enabled in grouper: ");
                }

                Console.WriteLine("CasemixDRG Version: " + Version);
                Console.WriteLine("Starttid: " + DateTime.Now.ToLongTimeString());
                
                // Parse Decision Tree to get decisions
                Dictionary<string, DecisionNode> dictDecisionNodes = Parser.extractDecisionTree(xmlDiagram, diagramMap, codeSet);
                {
                    // Read the Patient Data
                    var patientVisitsData = DataLoad.ReadPatientData("", inputFiles);

                    // The three writers replace any existing files and are disposed, which flushes
                    // them, as soon as Execute returns or throws. The calc paths are set only in the
                    // two calc modes; elsewhere nothing is written to those writers.
                    using (var outStream = File.CreateText(OutputFilepath))
                    using (var outCalcDiagStream = Utility.outcalcdiagPath == null ? StreamWriter.Null : File.CreateText(Utility.outcalcdiagPath))
                    using (var outCalcProcStream = Utility.outcalcprocPath == null ? StreamWriter.Null : File.CreateText(Utility.outcalcprocPath))
                    {
                        ThreadHandlerFactory.CreateThreadHandler().Execute(patientVisitsData, codeSet, dictDecisionNodes, outStream, outCalcDiagStream, outCalcProcStream);
                    }
                    
                    // Set only after all three writers are closed.
                    done = true;

                    sw.Stop();
                    Console.WriteLine("Processed records. Time elapsed: {0}", sw.Elapsed);
                    
                    // The final key wait happens only when GetFileArguments yields a non-empty
                    // value for --presskey.
                    if (!string.IsNullOrEmpty(Utility.GetFileArguments("--presskey", args)))
                    {
                        Console.WriteLine("Press a key to exit Casemix360 grouper!");
                        Console.ReadKey();
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures anywhere from XML loading through processing end up here: the full
                // exception goes to the console and to log4net, and Main returns normally.
                Console.WriteLine("Error in Patient data load -----" + ex.ToString());
                log.Error("Error in Patient data load", ex);
            }
        }
        static bool done = false;
    }
}
