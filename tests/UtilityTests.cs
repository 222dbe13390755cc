/*
 * Tests Utility's reading of the command line and its check of the calculation output paths.
 */
using System;
using System.IO;
using DORDENEX.Casemix360.DRGGrouper.ThreadHandler;
using Xunit;

namespace DORDENEX.Casemix360.DRGGrouper.Tests
{
    /// <summary>
    /// Feeds split argument arrays and file paths to the static Utility helpers, then checks what
    /// they return or throw, the folders they create and the static values they set. Each test
    /// reads that static state right after its own call.
    /// </summary>
    public class UtilityTests
    {
        /// <summary>
        /// The cases show that the flag matches regardless of case, that a following flag gives an
        /// error text instead of a file name, and that an absent flag gives null.
        /// </summary>
        [Theory]
        [InlineData("--instam a.csv", "--INSTAM", "a.csv")]
        [InlineData("--takst --instam", "--instam", "No file name specified for --instam")]
        [InlineData("--takst", "--instam", null)]
        public void GetFileArgumentsGivesTheValueAfterTheFlag(string args, string flag, string expected)
        {
            Assert.Equal(expected, Utility.GetFileArguments(flag, args.Split(' ')));
        }

        /// <summary>
        /// A value with a trailing carriage return still maps to Single, and with no --thread flag
        /// the handler is Multiple.
        /// </summary>
        [Theory]
        [InlineData("--thread legacy", ThreadHandlerType.Legacy)]
        [InlineData("--thread Single\r", ThreadHandlerType.Single)]
        [InlineData("--takst", ThreadHandlerType.Multiple)]
        public void ConfigureThreadHandlerFromArgumentsPicksTheHandler(string args, ThreadHandlerType expected)
        {
            Utility.ConfigureThreadHandlerFromArguments(args.Split(' '));
            Assert.Equal(expected, Utility.ThreadHandlerType);
        }

        [Fact]
        public void CheckForlFilesRequiresTheCalcProcPath()
        {
            // A null procedure output path raises ArgumentException.
            var error = Assert.Throws<ArgumentException>(() => Utility.checkForlFiles(Path.Combine(Sample.NewFolder(), "diag.csv"), null));
            Assert.Contains("requires --outcalcproc file specification", error.Message);
        }

        [Fact]
        public void CheckForlFilesCreatesTheCalcFolders()
        {
            string folder = Sample.NewFolder();
            Utility.checkForlFiles(Path.Combine(folder, "diag/diag.csv"), Path.Combine(folder, "proc/proc.csv"));
            Assert.True(Directory.Exists(Path.Combine(folder, "diag")) && Directory.Exists(Path.Combine(folder, "proc")));
            // The call also stores the procedure path in Utility's static outcalcprocPath.
            Assert.Equal(Path.Combine(folder, "proc/proc.csv"), Utility.outcalcprocPath);
        }
    }
}
