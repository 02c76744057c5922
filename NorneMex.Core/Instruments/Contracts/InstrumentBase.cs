/*
 * Common base for instruments. It holds the identifier, settings, connection and synchronization
 * ports and the lazily built user interface, and writes the instrument to XML. SetID stamps the
 * identifier on the stream ID of each data out port, so the ports must exist before it is called.
 * Subclasses supply LoadUI and settings parsing, and may override the empty hooks for UI open and
 * close, removal, renaming, theme changes, sync messages and instrument data. Settings has to be
 * set before closing the window or writing XML, because both dereference it.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Xml.Linq;
using Branelor.Tools;
using NorneMex.Core.ExtensionDefinitions;
using NorneMex.Core.Instruments.Accessories;
using NorneMex.Core.Instruments.Accessories.VisualAppearance;
using NorneMex.Core.Ports;
using NorneMex.Core.Streams;
using NorneMex.Utilities;

namespace NorneMex.Core.Instruments.Contracts
{
    public abstract class InstrumentBase : IMultichannelSuiteInstrument
    {
        public int Version { get; protected set; }

        public GlobalEnvironment GlobalEnvironment { get; set; }

        public InstrumentIdentifier ID { get; private set; }

        /// <summary>
        /// Builds the identifier from extension metadata, then points each data out port's stream
        /// at it.
        /// </summary>
        public void SetID(IBranelorExtensionMetadata metadata, int instance)
        {
            this.ID = new InstrumentIdentifier(metadata, instance);
            foreach (DataOutPort portToCheck in this.Ports.GetDataOutPorts())
            {
                portToCheck.OutPortStreamSettings.StreamID.SetSourceInstrument(this.ID);
            }
        }

        /// <summary>
        /// Same as the other overload, but takes a ready-made identifier.
        /// </summary>
        public void SetID(InstrumentIdentifier instrumentID)
        {
            this.ID = instrumentID;
            foreach (DataOutPort portToCheck in this.Ports.GetDataOutPorts())
            {
                portToCheck.OutPortStreamSettings.StreamID.SetSourceInstrument(this.ID);
            }
        }

        public string UserDefinedInstrumentName { get; protected set; }

        /// <summary>
        /// Represents the setting of an instrument (NOT instance specific)
        /// </summary>
        public InstrumentSettings Settings { get; set; }

        private FrameworkElement ui;

        public ConnectionPorts Ports { get; set; }

        public SynchronizationPorts SyncPorts { get; set; }

        /// <summary>
        /// LoadUI builds the element on first access, and it stays cached until HandleUiWindowClose
        /// drops it.
        /// </summary>
        public FrameworkElement UI
        {
            get
            {
                if (this.ui == null)
                {
                    this.ui = this.LoadUI();
                }

                return this.ui;
            }
        }

        public abstract ResultTuple SetSettingsFromXmlString(string xmlSettingsNodeString, string pathToConfigFiles, string pathToCustomLayout);

        /// <summary>
        /// Version 2 is the value GetXmlString writes into the instrument's Version attribute.
        /// </summary>
        protected InstrumentBase()
        {
            this.Version = 2;
            this.Ports = new ConnectionPorts();
            this.SyncPorts = new SynchronizationPorts();
        }

        protected abstract FrameworkElement LoadUI();

        /// <summary>
        /// The cached UI is kept when only the window closes, so reopening shows the same element.
        /// After the node is deleted, the next UI access builds a new one.
        /// </summary>
        public void HandleUiWindowClose(bool nodeDeleted)
        {
            this.Settings.IsInstrumentWindowOpen = false;
            this.UiWindowClosing();
            if (nodeDeleted)
            {
                this.ui = null;
            }
        }

        public void OpenUI()
        {
            this.DoOpenUI();
        }

        public void OnRemove()
        {
            this.DoHandleRemove();
        }

        protected virtual void UiWindowClosing()
        {

        }

        /// <summary>
        /// Produces an Instrument element holding a Version attribute, the serialized ID, an
        /// InstrumentData wrapper and a Settings wrapper. For example, an instrument with no data
        /// of its own gets an empty InstrumentData element.
        /// </summary>
        public string GetXmlString()
        {
            XElement instrumentNode = new XElement("Instrument");

            var versionAttrib = new XAttribute("Version", Version.ToString());
            instrumentNode.Add(versionAttrib);
            versionAttrib.SetValue(Version);

            // Parsed outside the try, so a failure here propagates to the caller instead of
            // returning an empty string.
            XElement idNode = XElement.Parse(this.ID.GetXmlString());
            instrumentNode.Add(idNode);

            string instrumentDataString = this.GetInstrumentXmlString();
            string instrumentSettingsString = this.Settings.GetXmlString();
            try
            {
                // Wrap the instrument data in another node
                XElement instrumentDataNode = new XElement("InstrumentData");
                instrumentNode.Add(instrumentDataNode);
                // An empty string leaves the wrapper empty, because parsing an empty string would
                // throw.
                if (instrumentDataString != string.Empty)
                {
                    XElement child = XElement.Parse(instrumentDataString);
                    instrumentDataNode.Add(child);
                }

                // Put the instrument settings into its own node
                XElement instrumentSettingsRootNode = new XElement("Settings");
                instrumentNode.Add(instrumentSettingsRootNode);
                if (instrumentSettingsString != string.Empty)
                {
                    XElement child = XElement.Parse(instrumentSettingsString);
                    instrumentSettingsRootNode.Add(child);
                }

                return instrumentNode.ToString();
            }
            catch (Exception ex)
            {
                // A parse failure in the data or settings string is traced and reported as an
                // empty string.
                Trace.TraceError(ex.Message);
                return string.Empty;
            }
        }

        public virtual string GetSettingsHtmlString() { return string.Empty; }

        public virtual string GetInstrumentXmlString()
        {
            return string.Empty;
        }

        /// <summary>
        /// The default accepts any data string and reports success.
        /// </summary>
        public virtual ResultTuple SetDataFromXmlString(string instrumentDataString)
        {
            return ResultTuple.CreateOkTuple();
        }

        /// <summary>
        /// Stores the result of Copy, not the caller's object.
        /// </summary>
        public void SetGlobalEnvironment(GlobalEnvironment globalEnvironment)
        {
            this.GlobalEnvironment = globalEnvironment.Copy();
        }

        /// <summary>
        /// The hook runs after the name is stored, so overrides see the new name.
        /// </summary>
        public void SetUserDefinedName(string userDefinedInstrumentName)
        {
            this.UserDefinedInstrumentName = userDefinedInstrumentName;
            this.HandleUserDefinedInstrumentNameChanged();
        }

        public virtual void ThemeChanged(Theme oldTheme, Theme newTheme)
        {

        }

        protected virtual void HandleUserDefinedInstrumentNameChanged()
        {

        }

        protected virtual void DoOpenUI()
        {
        }

        protected virtual void DoHandleRemove()
        {
        }

        public virtual void HandleSyncOutportMessage(SyncMessageEventArgs syncMessageEventArgs)
        {

        }

        public virtual void HandleSyncInportMessage(SyncMessageEventArgs syncMessageEventArgs)
        {

        }

        /// <summary>
        /// Example: label "Amp (1)", user name "Left", stream name "Data" and source instance 1
        /// give "Amp (1);Left; Data1". Without a user name the result is "Amp (1) Data1". The
        /// source instance is appended with no separator.
        /// </summary>
        protected void SetInfoStreamLabel(StreamSettings streamSettings)
        {
            string nameFromInstance = string.Empty;
            if (!string.IsNullOrEmpty(this.UserDefinedInstrumentName))
            {
                nameFromInstance = ";";
                nameFromInstance += this.UserDefinedInstrumentName;
                nameFromInstance += ";";
            }

            var instrumentLabel = $"{this.ID.GetLabel()}{nameFromInstance} {streamSettings.StreamID.Name}";
            if (streamSettings.StreamID.SourceInstrumentID != null)
            {
                instrumentLabel += streamSettings.StreamID.SourceInstrumentID.Instance;
            }

            streamSettings.InfoStream.Label = instrumentLabel;
        }
    }
}
