/*
 * Holds the thread handler contract that Program.Main and single-record callers use, and the
 * handler types that Utility.ConfigureThreadHandlerFromArguments picks from for
 * ThreadHandlerFactory.
 */
using System.Collections.Generic;
using System.IO;

namespace DORDENEX.Casemix360.DRGGrouper.ThreadHandler
{
    public interface IThreadHandler
    {
        /// <summary>
        /// Groups every record and writes the result lines and the two calculation files.
        /// </summary>
        void Execute(IEnumerable<Stam> stamData, Codes codes, Dictionary<string, DecisionNode> logic, StreamWriter fileout, StreamWriter calcdiag, StreamWriter calcproc);

        /// <summary>
        /// Groups one record and returns its rates: one for a stay, the main visit and its
        /// siblings for an episode.
        /// </summary>
        List<DiagramMapRate> Execute(Stam stamData, Codes codes, Dictionary<string, DecisionNode> logic);
    }

    public enum ThreadHandlerType
    {
        Multiple,
        Single,
        Legacy
    }
}
