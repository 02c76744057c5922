using NorneMex.Core.Instruments.Accessories;

namespace NorneMex.Core.Instruments.Contracts
{
    /// <summary>
    /// A data processing instrument that also takes the event bundles an explorer reads from a file.
    /// </summary>
    public abstract class DataAndEventProcessingInstrument : DataProcessingInstrument
    {
        /// <summary>
        /// Called with the event bundles an explorer reads from a file; each subclass defines the
        /// handling.
        /// </summary>
        public abstract void OnEvtExplorerEventDataFromFile(EventBundlesFromFileEventArgs args);
    }
}
