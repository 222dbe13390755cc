/*
 * Holds process-wide settings in static fields and supplies helpers for command-line parsing,
 * resource lookup and output-path checks. ConfigureThreadHandlerFromArguments reads the --thread
 * option through GetFileArguments and stores the result in ThreadHandlerType, which
 * ThreadHandlerFactory reads later, so configuration must run before a handler is created.
 * checkForlFiles validates the two calculation output paths, creates their folders and copies them
 * into the static path fields.
 */
using log4net;
using System;
using System.IO;
using System.Reflection;

namespace DORDENEX.Casemix360.DRGGrouper
{
    public class Utility
    {
        public static bool takst = false;
        public static bool LoopMethod = false;
        public static bool TraceMethod = false;
        public static string traceFilepath = "";
        public static string outcalcdiagPath;
        public static string outcalcprocPath;
        public static string groupingType = "Rec";

        /// <summary>
        /// Set by ConfigureThreadHandlerFromArguments and read by
        /// ThreadHandlerFactory.CreateThreadHandler.
        /// </summary>
        public static ThreadHandler.ThreadHandlerType ThreadHandlerType { get; set; }

        public static Stream GetStreamFromAssembly(string fileName)
        {
            var assembly = Assembly.GetExecutingAssembly();
            // The resource name is the fixed namespace prefix plus the given file name;
            // GetManifestResourceStream returns null when no resource has that exact name.
            string resourceName = "DORDENEX.Casemix360.DRGCommon." + fileName;
            
            return assembly.GetManifestResourceStream(resourceName);
        }
        
        /// <summary>
        /// Read dll's and other files from the base directory. Instead of from within assembly resources.
        /// </summary>
        /// <param name="fileName">Only the fileName and extension, fx. fileExample.txt</param>
        /// <returns>Complete path as string.</returns>
        public static string GetPathFromAssembly(string fileName)
        {
            string assemblyLocation = Assembly.GetExecutingAssembly().Location;
            // Replace removes every occurrence of "Grouper.exe" in the path, so a location ending
            // in "bin\Grouper.exe" with "codes.txt" becomes "bin\codes.txt" with the trailing
            // separator kept.
            string filePath = assemblyLocation.Replace("Grouper.exe", "") + fileName;
            return filePath;
        }

        /// <summary>
        /// Method to return a file name from an of the arguments to the Grouper.exe
        /// </summary>
        /// <param name="argName">The first argument before the file name argument, fx. --Forlcalc </param>
        /// <param name="args">The arguments from the Grouper.exe</param>
        /// <returns>The second argument is the file name</returns>
        public static string GetFileArguments(string argName, string[] args)
        {
            // The match ignores case and takes the first occurrence of the flag, so "--THREAD"
            // also matches "--thread".
            int pos = Array.FindIndex(args, (row) => { return row.ToLower() == argName.ToLower(); });

            if (pos >= 0)
            {
                if (args.Length > pos + 1)
                {
                    return args[pos + 1];
                }
                // When the flag is the last argument, this message text is returned in place of a
                // value, so callers get it as if it were the file name; null is returned only when
                // the flag is absent.
                return "No file name specified for "+argName;

            }

            return null;
        }

        public static void ConfigureThreadHandlerFromArguments(string[] args)
        {
            // The null-conditional keeps null when --thread is absent; trailing CR/LF are trimmed
            // so a value at the end of a line still compares equal.
            string config = GetFileArguments("--thread", args)?.TrimEnd('\r', '\n').ToLower();

            // Only "legacy" and "single" are chosen explicitly; a missing, empty or unknown value
            // gives Multiple, e.g. "--thread Single\r" becomes "single" and selects Single.
            ThreadHandlerType = 
                "legacy".Equals(config)
                ? ThreadHandler.ThreadHandlerType.Legacy
                : "single".Equals(config)
                ? ThreadHandler.ThreadHandlerType.Single
                : ThreadHandler.ThreadHandlerType.Multiple;
        }

        /// <summary>
        /// Both paths are required; the diag path is checked first, so a missing diag path throws
        /// before the proc path is looked at or stored.
        /// </summary>
        public static void checkForlFiles(string outcalcdiagPath, string outcalcprocPath)
        {
        if (!string.IsNullOrEmpty(outcalcdiagPath))
            {
                var dir = Path.GetDirectoryName(outcalcdiagPath);
                if (dir != "" && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                Utility.outcalcdiagPath = outcalcdiagPath;
            }
            else
            {
                throw new ArgumentException("--Forlcalc and --Forlcalcrec commands requires --outcalcdiag file specification to work.", "Exiting program.. ");
            }
    if (!string.IsNullOrEmpty(outcalcprocPath))
            {
                var dir = Path.GetDirectoryName(outcalcprocPath);
                if (dir != "" && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                Utility.outcalcprocPath = outcalcprocPath;
            }
            else
            {
                throw new ArgumentException("--Forlcalc and --Forlcalcrec commands requires --outcalcproc file specification to work.", "Exiting program.. ");
            }
        }
    }
}
