/*
 * Holds an export's outcome: flags for success, cancellation and exception, plus a message. The
 * empty constructor leaves all of them at their defaults.
 */
using Branelor.DataInterface;

namespace DataManagerMain
{
    public class ExportCompletedEventArgs
    {
        public bool ExportSuccessful { get; set; }
        public bool ExportWasCanceled { get; set; }
        public bool ExportException { get; set; }
        public string ExportCompletedMessage { get; set; }

        public ExportCompletedEventArgs()
        { 
        }                          
    }
}
