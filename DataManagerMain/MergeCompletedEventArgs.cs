/*
 * Holds a merge's outcome: success, cancellation and exception flags plus a message, all settable.
 */
namespace DataManagerMain
{
    public class MergeCompletedEventArgs
    {
        public bool MergeSuccessful { get; set; }
        public bool MergeWasCanceled { get; set; }
        public bool MergeException { get; set; }
        public string MergeCompletedMessage { get; set; }
    }
}
