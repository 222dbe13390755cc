/*
 * Runs grouping as a producer-consumer pipeline on dedicated threads. One input thread enumerates
 * the records into a shared queue, ThreadCount worker threads take records from it and call
 * Grouper.SetStamData, and the three callbacks append result lines to three output channels, each
 * with its own lock, double-buffered lists and writer thread. Threads signal each other with
 * Monitor.Wait and Pulse on the per-channel lock objects, and shutdown is ordered: input and
 * workers are joined before each channel's done flag is set, so no writer stops while lines can
 * still arrive. Fields hold per-run state, so an instance serves one Execute.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using log4net;

namespace DORDENEX.Casemix360.DRGGrouper.ThreadHandler
{
    /// <summary>
    /// MultipleThreadHandler is an implementation of the thread handler using custom threadwork to improve upon the base threads.
    /// </summary>
    public class MultipleThreadHandler : IThreadHandler
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        // https://msdn.microsoft.com/en-us/library/ms173179.aspx?f=255&MSPPError=-2147217396
        // Object used for requesting locks
        private object inputLockObject = new object();

        // Object used for requesting locks
        private object outputLockObject = new object();

        /// <summary>
        /// Guards activeOutputCalcDiag and doneCreatingOutputCalcDiag, and is the monitor the diag
        /// writer waits on.
        /// </summary>
        private object outputCalcDiagLockObject = new object();

        /// <summary>
        /// Guards activeOutputCalcProc and doneCreatingOutputCalcProc, and is the monitor the proc
        /// writer waits on.
        /// </summary>
        private object outputCalcProcLockObject = new object();
        // The Queue of parsed input, waiting to be sent to computation
        private Queue<Stam> parsedInput = new Queue<Stam>();

        // Boolean configuring if there is no more input to create
        private bool doneReadingInput = false;

        // The set of output, which can be written to while a different set is written to disk
        private List<string> activeOutput = new List<string>();

        // Boolean configuring if there is no more output to create
        private bool doneCreatingOutput = false;

        /// <summary>
        /// Filled by workers under outputCalcDiagLockObject and swapped with
        /// nonActiveOutputCalcDiag by the diag writer.
        /// </summary>
        private List<string> activeOutputCalcDiag = new List<string>();

        // Boolean configuring if there is no more output to create
        private bool doneCreatingOutputCalcDiag = false;

        /// <summary>
        /// Filled by workers under outputCalcProcLockObject and swapped with
        /// nonActiveOutputCalcProc by the proc writer.
        /// </summary>
        private List<string> activeOutputCalcProc = new List<string>();

        // Boolean configuring if there is no more output to create
        private bool doneCreatingOutputCalcProc = false;

        // The set of output which can be written to disk
        private List<string> nonActiveOutput = new List<string>();

        /// <summary>
        /// Touched only by the diag writer thread, outside the lock, between swaps.
        /// </summary>
        private List<string> nonActiveOutputCalcDiag = new List<string>();
        
        /// <summary>
        /// Touched only by the proc writer thread, outside the lock, between swaps.
        /// </summary>
        private List<string> nonActiveOutputCalcProc = new List<string>();
        // Configuration of the maximum amount of input lines to keep in parsedInput
        private static int inputBufferMaxSize = 10000;

        // Configuration of the duration of how long to wait, when parsedInput.Count >= inputBufferMaxSize
        private static int inputBufferWaitDurationMs = 500;

        // Configuration of the thread count used to group input.
        protected virtual int ThreadCount => Environment.ProcessorCount;

        /// <summary>
        /// Copied from Execute's arguments so the parameterless thread methods can reach them.
        /// </summary>
        private IEnumerable<Stam> stamData;
        private Codes codes;
        private Dictionary<string, DecisionNode> logic;
        private StreamWriter fileout;
        private StreamWriter fileoutCalcDiag;
        private StreamWriter fileoutCalcProc;

        /// <summary>
        /// Starts every thread before joining any, so reading, grouping and writing overlap;
        /// Execute returns only after all three writers have emptied their buffers.
        /// </summary>
        public void Execute(IEnumerable<Stam> stamData, Codes codes, Dictionary<string, DecisionNode> logic, StreamWriter fileout, StreamWriter calcdiag, StreamWriter calcproc)
        {
            this.stamData = stamData;
            this.codes = codes;
            this.logic = logic;
            this.fileout = fileout;
            this.fileoutCalcDiag = calcdiag;
            this.fileoutCalcProc = calcproc;

            // Only this thread enumerates stamData, so the sequence is never enumerated
            // concurrently.
            Thread inputWorker = new Thread(new ThreadStart(this.ProcessInput));
            inputWorker.Start();
            // Create an array to hold references to actualy worker threads
            var threadList = new List<Thread>();

            // Create actual worker threads
            for (int i = 0; i < this.ThreadCount; i++)
            {
                // Each worker runs ProcessStam until the input queue is empty and doneReadingInput
                // is set.
                Thread thread = new Thread(new ThreadStart(this.ProcessStam));
                thread.Start();
                threadList.Add(thread);
            }

            Thread outputWorker = new Thread(new ThreadStart(this.ProcessOutput));
            outputWorker.Start();

            Thread outputCalcDiagWorker = new Thread(new ThreadStart(this.ProcessOutputCalcDiag));
            outputCalcDiagWorker.Start();

            Thread outputCalcProcWorker = new Thread(new ThreadStart(this.ProcessOutputCalcProc));
            outputCalcProcWorker.Start();

            // Wait for the input- and worker-threads to finish
            inputWorker.Join();
            // All workers must be joined before doneCreatingOutput is set; otherwise the writer
            // could see an empty buffer with the flag set and stop while a worker still adds
            // lines.
            foreach (var thread in threadList)
            {
                thread.Join();
            }

            // Signal that we've finished creating output
            Monitor.Enter(this.outputLockObject);
            try
            {
                // PulseAll wakes the writer if it is blocked in Wait, so it rechecks the buffer,
                // drains what is left and leaves its loop once the buffer is empty.
                this.doneCreatingOutput = true;
                Monitor.PulseAll(this.outputLockObject);
            }
            finally
            {
                Monitor.Exit(this.outputLockObject);
            }

            // Wait for the output-thread to finish as well
            outputWorker.Join();

            // Signal that we've finished creating output
            Monitor.Enter(this.outputCalcDiagLockObject);
            try
            {
                // The diag writer has been writing in parallel all along; only its shutdown waits
                // until the main writer has been joined.
                this.doneCreatingOutputCalcDiag = true;
                Monitor.PulseAll(this.outputCalcDiagLockObject);
            }
            finally
            {
                Monitor.Exit(this.outputCalcDiagLockObject);
            }

            // Wait for the output-thread to finish as well
            outputCalcDiagWorker.Join();

            // Signal that we've finished creating output
            Monitor.Enter(this.outputCalcProcLockObject);
            try
            {
                // Same shutdown step for the proc channel, done last.
                this.doneCreatingOutputCalcProc = true;
                Monitor.PulseAll(this.outputCalcProcLockObject);
            }
            finally
            {
                Monitor.Exit(this.outputCalcProcLockObject);
            }

            // Wait for the output-thread to finish as well
            outputCalcProcWorker.Join();


        }
        #region Input
        /// <summary>
        /// Feeds records into parsedInput one at a time, waking one waiting worker per record.
        /// </summary>
        private void ProcessInput()
        {
            // Enqueue input for deduction record by record, so the next time ProcessStam() runs they can do a bit of work
            foreach (var stam in stamData)
            {
                // Enter a critical section where we append the data to the buffer
                Monitor.Enter(this.inputLockObject);
                // The cap is soft: once the queue holds 10000 or more, each further enqueue is
                // followed by a 500 ms sleep, so with slow workers the queue can still grow past
                // 10000.
                bool shouldStall = false;
                try
                {
                    this.parsedInput.Enqueue(stam);

                    // Check if we should stall the program after we release the monitor
                    shouldStall = this.parsedInput.Count >= inputBufferMaxSize;

                    // We've just added some input, so we are sure that parsedInput.Count > 0 after the monitor is released.
                    Monitor.Pulse(this.inputLockObject);
                }
                finally
                {
                    // Release the lock, so the waiting thread can start to empty the buffer
                    Monitor.Exit(this.inputLockObject);
                }
                // The sleep happens after the lock is released, so workers can keep dequeuing
                // while input pauses.
                if (shouldStall)
                {
                    // Stall, so we don't have to load all of the input-data at once
                    Thread.Sleep(inputBufferWaitDurationMs);
                }
            }

            // Set that input should no longer be created, and notify about a potential change
            Monitor.Enter(this.inputLockObject);
            try
            {
                // Set under the lock so a worker that finds the queue empty sees either a new
                // record or the flag, never neither.
                this.doneReadingInput = true;
            }
            finally
            {
                // PulseAll rather than Pulse, because every worker blocked in Wait must wake, see
                // the flag and exit; a single Pulse would leave the others waiting.
                Monitor.PulseAll(this.inputLockObject);
                Monitor.Exit(this.inputLockObject);
            }
        }
        #endregion

        #region Thread
        // This method is run by a worker thread. It will pull input and parse it, while the input-thread is busy
        private void ProcessStam()
        {
            // Each pass takes at most one record; the loop ends only through the break inside the
            // lock.
            while (true)
            {
                Stam stam = null;

                // Enter critical section where we extract data from buffer
                Monitor.Enter(this.inputLockObject);
                try
                {
                    // The break inside try still runs the finally block, so the lock is released
                    // when the worker exits.
                    if (this.parsedInput.Count == 0)
                    {
                        if (this.doneReadingInput)
                        {
                            // We are done because the buffer is empty, and it is never going to be filled again.
                            break;
                        }
                        // Wait releases the lock while blocked and reacquires it before returning,
                        // so the input thread can enqueue meanwhile.
                        Monitor.Wait(this.inputLockObject); // Wait until presented with some work to do
                    }

                    // Extract the Parsed Input if there is any
                    if (this.parsedInput.Count > 0)
                    {
                        stam = this.parsedInput.Dequeue();
                    }
                }
                finally
                {
                    Monitor.Exit(this.inputLockObject); // Release the lock, so other threads can take the next Line
                }
                // Grouping runs outside the input lock, so workers group records in parallel.
                if (stam != null)
                {
                    // The three callbacks may run several times per record on this worker thread;
                    // each takes only its own channel's lock, so one busy channel does not block
                    // the others.
                    // A failing record is only logged and the worker goes on with the next one,
                    // as in the legacy handler; any lines it already handed on stay.
                    try
                    {
                        Grouper.SetStamData(stam, codes, logic, (output) =>
                        {
                            //Add this data to the activeOutput
                            // Enter a critical section where we append the data to the output buffer
                            Monitor.Enter(this.outputLockObject);
                            try
                            {
                                // Pulse wakes the single writer thread that may be waiting on this
                                // lock.
                                this.activeOutput.Add(output);

                                // We've just added some output, so we are sure that activeOutput.Count > 0 after the monitor is released.
                                Monitor.Pulse(this.outputLockObject);
                            }
                            finally
                            {
                                // Release the lock, so the waiting thread can start to empty the buffer
                                Monitor.Exit(this.outputLockObject);
                            }
                        }, (outputCalcDiag) =>
                        {
                            //Add this data to the activeOutput
                            // Enter a critical section where we append the data to the output buffer
                            Monitor.Enter(this.outputCalcDiagLockObject);
                            try
                            {
                                this.activeOutputCalcDiag.Add(outputCalcDiag);

                                // We've just added some output, so we are sure that activeOutputCalcDiag.Count > 0 after the monitor is released.
                                Monitor.Pulse(this.outputCalcDiagLockObject);
                            }
                            finally
                            {
                                // Release the lock, so the waiting thread can start to empty the buffer
                                Monitor.Exit(this.outputCalcDiagLockObject);
                            }
                        }, (outputCalcProc) =>
                        {
                            //Add this data to the activeOutput
                            // Enter a critical section where we append the data to the output buffer
                            Monitor.Enter(this.outputCalcProcLockObject);
                            try
                            {
                                this.activeOutputCalcProc.Add(outputCalcProc);

                                // We've just added some output, so we are sure that activeOutputCalcProc.Count > 0 after the monitor is released.
                                Monitor.Pulse(this.outputCalcProcLockObject);
                            }
                            finally
                            {
                                // Release the lock, so the waiting thread can start to empty the buffer
                                Monitor.Exit(this.outputCalcProcLockObject);
                            }
                        });
                    }
                    catch (Exception ex)
                    {
                        log.Error("Error in DRG grouping", ex);
                    }
                }

            }
        }
        #endregion
        
        #region Output
        /// <summary>
        /// Writes grouping lines using double buffering: under the lock it swaps the filled active
        /// list with the empty non-active one, then writes the swapped-out lines without holding
        /// the lock so workers can keep appending.
        /// </summary>
        private void ProcessOutput()
        {
            int i = 0;
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            while (true)
            {
                Monitor.Enter(this.outputLockObject);
                try
                {
                    // With an empty buffer the writer stops only if the done flag is set;
                    // otherwise it waits for a worker's Pulse or the final PulseAll.
                    if (this.activeOutput.Count == 0)
                    {
                        if (this.doneCreatingOutput)
                        {
                            // We are done because the buffer is empty, and it is never going to be filled again.
                            break;
                        }
                        Monitor.Wait(this.outputLockObject); // Wait until there is some work to be done
                    }
                    // The count is checked again because the final PulseAll can wake the writer
                    // with nothing left to swap.
                    if (this.activeOutput.Count > 0)
                    {
                        // Switch active and inactive buffers, so the active buffer can be written to
                        var temp = this.nonActiveOutput;
                        // Swapping is safe because nonActiveOutput is always cleared before the
                        // next swap, so workers always receive an empty list.
                        this.nonActiveOutput = this.activeOutput;
                        this.activeOutput = temp;
                    }
                }
                finally
                {
                    Monitor.Exit(this.outputLockObject);
                }
                // We have now exited the critical section, and can thus write output without consequence
                if (this.nonActiveOutput.Count > 0)
                {
                    // Enable Double buffering for maximum writes to disk

                    foreach (var output in this.nonActiveOutput)
                    {
                        // i counts lines across all batches; every 100000th line prints the time
                        // taken for the last 100000 lines and restarts the stopwatch, e.g. at
                        // 200000 it reports the time since the line-100000 report.
                        if (++i % 100000 == 0)
                        {
                            Console.WriteLine(DateTime.Now.ToLongTimeString() + " tid gået "+stopwatch.Elapsed.ToString()+". Antal rækker = " + i);
                            stopwatch.Restart();
                        }
                        // fileout is written only by this thread, so no lock is needed.
                        fileout.WriteLine(output);
                    }
                    // Empty the non-active buffer after we are done writing
                    this.nonActiveOutput.Clear();
                }
            }
        }

        /// <summary>
        /// Same double-buffered writer loop as ProcessOutput, for the diag channel and its own
        /// lock, flag and writer.
        /// </summary>
        private void ProcessOutputCalcDiag()
        {
            int i = 0;
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            while (true)
            {
                Monitor.Enter(this.outputCalcDiagLockObject);
                try
                {
                    if (this.activeOutputCalcDiag.Count == 0)
                    {
                        if (this.doneCreatingOutputCalcDiag)
                        {
                            // We are done because the buffer is empty, and it is never going to be filled again.
                            break;
                        }
                        Monitor.Wait(this.outputCalcDiagLockObject); // Wait until there is some work to be done
                    }
                    if (this.activeOutputCalcDiag.Count > 0)
                    {
                        // Switch active and inactive buffers, so the active buffer can be written to
                        var temp = this.nonActiveOutputCalcDiag;
                        this.nonActiveOutputCalcDiag = this.activeOutputCalcDiag;
                        this.activeOutputCalcDiag = temp;
                    }
                }
                finally
                {
                    Monitor.Exit(this.outputCalcDiagLockObject);
                }
                // We have now exited the critical section, and can thus write output without consequence
                if (this.nonActiveOutputCalcDiag.Count > 0)
                {
                    // Enable Double buffering for maximum writes to disk

                    foreach (var output in this.nonActiveOutputCalcDiag)
                    {
                        if (++i % 100000 == 0)
                        {
                            Console.WriteLine(DateTime.Now.ToLongTimeString() + " tid gået " + stopwatch.Elapsed.ToString() + ". Antal diag rækker = " + i);
                            stopwatch.Restart();
                        }
                        this.fileoutCalcDiag.WriteLine(output);
                    }
                    // Empty the non-active buffer after we are done writing
                    this.nonActiveOutputCalcDiag.Clear();
                }
            }
        }

        /// <summary>
        /// Same double-buffered writer loop as ProcessOutput, for the proc channel and its own
        /// lock, flag and writer.
        /// </summary>
        private void ProcessOutputCalcProc()
        {
            int i = 0;
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            while (true)
            {
                Monitor.Enter(this.outputCalcProcLockObject);
                try
                {
                    if (this.activeOutputCalcProc.Count == 0)
                    {
                        if (this.doneCreatingOutputCalcProc)
                        {
                            // We are done because the buffer is empty, and it is never going to be filled again.
                            break;
                        }
                        Monitor.Wait(this.outputCalcProcLockObject); // Wait until there is some work to be done
                    }
                    if (this.activeOutputCalcProc.Count > 0)
                    {
                        // Switch active and inactive buffers, so the active buffer can be written to
                        var temp = this.nonActiveOutputCalcProc;
                        this.nonActiveOutputCalcProc = this.activeOutputCalcProc;
                        this.activeOutputCalcProc = temp;
                    }
                }
                finally
                {
                    Monitor.Exit(this.outputCalcProcLockObject);
                }
                // We have now exited the critical section, and can thus write output without consequence
                if (this.nonActiveOutputCalcProc.Count > 0)
                {
                    // Enable Double buffering for maximum writes to disk

                    foreach (var output in this.nonActiveOutputCalcProc)
                    {
                        if (++i % 100000 == 0)
                        {
                            Console.WriteLine(DateTime.Now.ToLongTimeString() + " tid gået " + stopwatch.Elapsed.ToString() + ". Antal proc rækker = " + i);
                            stopwatch.Restart();
                        }
                        this.fileoutCalcProc.WriteLine(output);
                    }
                    // Empty the non-active buffer after we are done writing
                    this.nonActiveOutputCalcProc.Clear();
                }
            }

        }
        
        #endregion

        /// <summary>
        /// Groups one record on the calling thread and returns its rates, without starting any
        /// threads.
        /// </summary>
        public List<DiagramMapRate> Execute(Stam stamData, Codes codes, Dictionary<string, DecisionNode> logic)
        {
            return Grouper.SetStamData(stamData, codes, logic);
        }
    }
}
