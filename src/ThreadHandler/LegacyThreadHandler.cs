/*
 * Groups records with Parallel.ForEach and routes every result line into one of three static
 * blocking queues, each drained by its own task into a writer. Grouper.SetStamData receives the
 * three static enqueue methods as callbacks. A continuation marks all queues complete after the
 * loop ends, which lets each drain loop stop once its queue is empty, and Execute returns only
 * after grouping and all three writers have finished.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using log4net;

namespace DORDENEX.Casemix360.DRGGrouper.ThreadHandler
{
    /// <summary>
    /// LegacyThreadHandler is a implementation of the thread handler using parallel for and other forms of top-level parallelism.
    /// </summary>
    public class LegacyThreadHandler : IThreadHandler
    {
        /// <summary>
        /// The queues are static and shared by all instances; once Execute marks them complete they
        /// accept no more items, so they serve one streaming run per process.
        /// </summary>
        static BlockingCollection<string> itemsToWrite = new BlockingCollection<string>();
        static BlockingCollection<string> itemsToWriteCalcDiag = new BlockingCollection<string>();
        static BlockingCollection<string> itemsToWriteCalcProc = new BlockingCollection<string>();
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public void Execute(IEnumerable<Stam> stamData, Codes codes, Dictionary<string, DecisionNode> logic, StreamWriter fileout, StreamWriter calcdiag, StreamWriter calcproc)
        {
            Task runningTask = Task.Factory.StartNew(() =>
            {
                // Up to ProcessorCount records are grouped at once, so lines reach the queues in
                // completion order, not input order.
                return Parallel.ForEach(stamData, new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount }, stam =>
                {
                    // A failing record is only logged and the loop goes on with the others; any
                    // lines it already queued stay in the queues.
                    try
                    {
                        Grouper.SetStamData(stam, codes, logic, WriteToOutputQueue, WriteToOutputCalcDiagQueue, WriteToOutputCalcProcQueue);
                    }
                    catch (Exception ex)
                    {
                        log.Error("Error in DRG grouping", ex);
                    }
                });
            }).ContinueWith(t =>
            {
                // ContinueWith runs whether the loop succeeded or faulted, so the queues are
                // always completed and the drain loops can end.
                itemsToWrite.CompleteAdding();
                itemsToWriteCalcDiag.CompleteAdding();
                itemsToWriteCalcProc.CompleteAdding();
            });
            Task outputTask = Task.Factory.StartNew(() =>
            {
                fileout.AutoFlush = true;
                // IsCompleted becomes true only after CompleteAdding and once the queue is empty,
                // so every queued line is written; null or empty lines are skipped.
                while (!itemsToWrite.IsCompleted)
                {
                    string output;
                    itemsToWrite.TryTake(out output);
                    if (!string.IsNullOrEmpty(output))
                    {
                        fileout.WriteLine(output);
                    }
                }
            });
            Task outputCalcDiagTask = Task.Factory.StartNew(() =>
            {
                calcdiag.AutoFlush = true;
                while (!itemsToWriteCalcDiag.IsCompleted)
                {
                    string output;
                    itemsToWriteCalcDiag.TryTake(out output);
                    if (!string.IsNullOrEmpty(output))
                    {
                        calcdiag.WriteLine(output);
                    }
                }
            });
            Task outputCalcProcTask = Task.Factory.StartNew(() =>
            {
                calcproc.AutoFlush = true;
                while (!itemsToWriteCalcProc.IsCompleted)
                {
                    string output;
                    itemsToWriteCalcProc.TryTake(out output);
                    if (!string.IsNullOrEmpty(output))
                    {
                        calcproc.WriteLine(output);
                    }
                }
            });
            // runningTask is the continuation, so waiting on it also waits until the queues are
            // marked complete.
            Task.WaitAll(runningTask, outputTask, outputCalcDiagTask, outputCalcProcTask);
        }

        public static void WriteToOutputQueue(string output)
        {
            itemsToWrite.Add(output);
        }
        /// <summary>
        /// Groups a single record and returns its rates directly, without the queues or writer
        /// tasks.
        /// </summary>
        public List<DiagramMapRate> Execute(Stam stamData, Codes codes, Dictionary<string, DecisionNode> logic)
        {
            return Grouper.SetStamData(stamData, codes, logic);
        }
        public static void WriteToOutputCalcDiagQueue(string output)
        {
            itemsToWriteCalcDiag.Add(output);
        }

        public static void WriteToOutputCalcProcQueue(string output)
        {
            itemsToWriteCalcProc.Add(output);
        }
    }
}
