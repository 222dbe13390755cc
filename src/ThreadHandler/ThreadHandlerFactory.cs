/*
 * Picks the thread handler type from Utility.ThreadHandlerType and prints which one is used;
 * Legacy and any unlisted value both give LegacyThreadHandler.
 */
using System;

namespace DORDENEX.Casemix360.DRGGrouper.ThreadHandler {
    public class ThreadHandlerFactory {
        public static IThreadHandler CreateThreadHandler() {
            // Utility.ConfigureThreadHandlerFromArguments must run first; otherwise the property's
            // default value decides.
            switch (Utility.ThreadHandlerType) {
                case ThreadHandlerType.Multiple:
                    Console.WriteLine("Using multithreaded threadhandler - Fastest execution");
                    return new MultipleThreadHandler();
                case ThreadHandlerType.Single:
                    Console.WriteLine("Using singlethreaded threadhandler - For debugging");
                    return new SingleThreadHandler();
                case ThreadHandlerType.Legacy:
                default:
                    Console.WriteLine("Using legacy threadhandler - For reference");
                    return new LegacyThreadHandler();
            }
        }
    }
}
