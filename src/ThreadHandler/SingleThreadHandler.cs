/*
 * Runs the MultipleThreadHandler pipeline with exactly one grouping worker; the input and writer
 * threads stay the same.
 */
namespace DORDENEX.Casemix360.DRGGrouper.ThreadHandler
{
    /// <summary>
    /// SingleThreadHandler is an implementation of the thread handler using the multithreaded threadhandler with thread count set to 1 for debugging purposes.
    /// </summary>
    public class SingleThreadHandler : MultipleThreadHandler
    {
        protected override int ThreadCount => 1;
    }
}
