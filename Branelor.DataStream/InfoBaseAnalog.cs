using System;
using Branelor.StreamDataTypes;

namespace Branelor.DataStream
{
    /// <summary>
    /// Base class for all objects containing analog information, e.g. analog signal description or
    /// event signal description (based on the mean and std of a signal).
    /// </summary>
    public abstract class InfoBaseAnalog : InfoBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="InfoBaseAnalog"/> class.
        /// </summary>
        public InfoBaseAnalog()
        {
            // This name is the XML element name that derived classes use in Write and Read.
            this.name = "InfoBaseAnalog";

            this.Unit = new Unit();

            // Set through the property so that RawDataBytes is set in the same step.
            RawDataType = enRawDataType.Undefined;

            // -1 and the empty strings mark values that have not been given.
            ADZero = -1;
            ADCBits = -1;
            Tick = -1;

            LowPassFilterType = "";
            LowPassFilterOrder = -1;
            LowPassFilterCutOffFrequency = -1.0M;

            HighPassFilterType = "";
            HighPassFilterOrder = -1;
            HighPassFilterCutOffFrequency = -1.0M;
        }


        /// <summary>
        /// Gets or sets the physical unit of the stream data.
        /// </summary>
        public Unit Unit { get; set; }

        private enRawDataType rawDataType;
        /// <summary>
        /// Gets or sets the raw data type.
        /// </summary>
        public enRawDataType RawDataType 
        { 
            get { return rawDataType; }
            set 
            {
                rawDataType = value;
                // This setter is the only place RawDataBytes changes, so it always matches
                // RawDataType.
                RawDataBytes = GetTypeSize(rawDataType);
                
            } 
        }

        /// <summary>
        /// Gets or sets the zero point in the AD-values.
        /// </summary>
        public Int32 ADZero { get; set; }

        /// <summary>
        /// Gets or sets the resolution of the analog-digital converter in bits.
        /// </summary>
        public Int32 ADCBits { get; set; }

        /// <summary>
        /// Gets or sets the binary value of the timestamp of this signal-description.
        /// </summary>
        public Int64 Tick { get; set; }

        /// <summary>
        /// Gets the size in bytes of one raw data value, that is of one channel.
        /// </summary>
        public Int32 RawDataBytes { get; private set; }

        /// <summary>
        /// High pass filter that was applied to this signal. Gets or sets the type identifier of the high pass filter, e.g. Butterworth, ...
        /// </summary>
        public string HighPassFilterType { get; set; }

        /// <summary>
        /// High pass filter that was applied to this signal. Gets or sets the order of the high pass filter.
        /// </summary>
        public Int32 HighPassFilterOrder { get; set; }

        /// <summary>
        /// High pass filter that was applied to this signal. Gets or sets the cut off frequency of the high pass filter in Hz.
        /// </summary>
        public Decimal HighPassFilterCutOffFrequency { get; set; }

        /// <summary>
        /// Low pass filter that was applied to this signal. Gets or sets the type identifier of the low pass filter, e.g. Butterworth, ...
        /// </summary>
        public string LowPassFilterType { get; set; }

        /// <summary>
        /// Low pass filter that was applied to this signal. Gets or sets the order of the low pass filter.
        /// </summary>
        public Int32 LowPassFilterOrder { get; set; }

        /// <summary>
        /// Low pass filter that was applied to this signal. Gets or sets the cut off frequency of the low pass filter in Hz.
        /// </summary>
        public Decimal LowPassFilterCutOffFrequency { get; set; }

        /// <summary>
        /// Copies all content of another InfoChannel object to this instance.
        /// </summary>
        /// <param name="info">Object to copy</param>
        public override void Copy(InfoBase info)
        {
            // Throws InvalidCastException if info is not an InfoBaseAnalog.
            InfoBaseAnalog analogInfo = (InfoBaseAnalog)info;
            base.Copy(analogInfo);

            // A new Unit, so the two instances do not share a unit object.
            this.Unit = new Unit(analogInfo.Unit);

            // Assigned through the property so RawDataBytes is recomputed and not copied
            // separately.
            RawDataType = analogInfo.RawDataType;
            ADZero = analogInfo.ADZero;
            ADCBits = analogInfo.ADCBits;
            Tick = analogInfo.Tick;

            this.LowPassFilterType = analogInfo.LowPassFilterType;
            this.LowPassFilterOrder = analogInfo.LowPassFilterOrder;
            this.LowPassFilterCutOffFrequency = analogInfo.LowPassFilterCutOffFrequency;
            
            this.HighPassFilterType = analogInfo.HighPassFilterType;
            this.HighPassFilterOrder = analogInfo.HighPassFilterOrder;
            this.HighPassFilterCutOffFrequency = analogInfo.HighPassFilterCutOffFrequency;
        }
    }
}
