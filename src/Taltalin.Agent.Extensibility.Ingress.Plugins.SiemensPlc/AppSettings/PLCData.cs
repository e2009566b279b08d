using System.Xml.Serialization;
using Taltalin.Agent.Extensibility.CommonPluginHelpers;
using Accon.AGLink.AGL4;
using System;

namespace Taltalin.Agent.Extensibility.Ingress.Plugins.SiemensPlc.AppSettings
{
    /// <summary>
    /// Describes one PLC variable, addressed by OpArea, DBNr, Offset and BitNr and read as OpType.
    /// Enum fields are written by name in the XML. An unknown name makes deserialization fail.
    /// DBNr, Offset and BitNr are ushort, so they only hold 0 to 65535. When left out of the XML
    /// they read as 0, and OpArea then reads as AREA_IN.
    /// </summary>
    public class PLCData
    {
        #region XmlProperties
        /// <summary>
        /// Name of the Data
        /// </summary>
        [XmlElement]
        public string Name { get; set; }

        /// <summary>
        /// The variation from the prior values for the events to occur
        /// (overrules onlysendchanges globals switch if defined) 
        /// </summary>
        [XmlElement]
        public double DeltaToIgnore { get; set; }

        /// <summary>
        /// Filter for this specific data.
        /// OPTIONAL. If not defined, the update interval defines just the polling rate
        /// but the data will be send to the dataexchange service on each poll.
        /// If onlysendchanges is set to true only data which is different to the last will be send.
        /// If a interval is defined the value will also be polled only on the defined interval
        /// and also send on that interval.
        /// </summary>
        [XmlElement]
        public Filter Filter { get; set; }

        /// <summary>
        /// Float value will be cast to double.
        /// </summary>
        [XmlElement]
        public bool IsReal { get; set; }

        /// <summary>
        /// This parameter must always be set to:
        /// AREA_DATA,
        /// AREA_FLAG,
        /// AREA_IN,
        /// AREA_OUT,
        /// AREA_TIMER and
        /// AREA_COUNTER
        /// </summary>
        [XmlElement]
        public AGL4_OpArea OpArea { get; set; }

        /// <summary>
        /// Data type
        /// </summary>
        [XmlElement]
        public AGL4_OpType OpType { get; set; }

        /// <summary>
        /// DBNr block number. XmlSerializer still maps this property by the attribute above the doc
        /// comment.
        /// </summary>
        [XmlElement]
        /// <summary>
        /// Only relevant for if the PLCArea is set to AREA_DATA
        /// </summary>
        public ushort DBNr { get; set; }
        /// <summary>
        /// Offset in Bit or Byte for the Data
        /// </summary>
        [XmlElement]
        public ushort Offset { get; set; }
        /// <summary>
        /// Relevant if OpType is set to:
        /// TYP_BIT, TYP_COUNTER, TYP_TIMER
        /// </summary>
        [XmlElement]
        public ushort BitNr { get; set; }

        #endregion
    }
}
