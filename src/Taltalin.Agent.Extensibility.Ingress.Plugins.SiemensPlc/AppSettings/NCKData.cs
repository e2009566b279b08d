using System.Xml.Serialization;
using Taltalin.Agent.Extensibility.CommonPluginHelpers;
using Accon.AGLink.AGL4;

namespace Taltalin.Agent.Extensibility.Ingress.Plugins.SiemensPlc.AppSettings
{
    /// <summary>
    /// Describes one NC variable, addressed by Area, Block, Unit, Row and Column. Which of these
    /// fields take effect depends on Area. DDEVarType and BufferLength apply only when Area is
    /// NC_DDE. Numeric fields missing from the XML read as 0, and enum fields read as the enum's
    /// zero value. Unit is a byte, so it only holds 0 to 255. Row and Column are ushort, so they
    /// only hold 0 to 65535. A value outside these ranges makes deserialization fail.
    /// </summary>
    public class NCKData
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
        /// The NC memory area in which you are interested.
        /// </summary>
        [XmlElement]
        public NCK_Area Area { get; set; }

        // Block number. This is not always needed, and for some NCK areas,
        /// should be a fixed value. See the operating manual.
        /// See the documentation for possible values for each value
        /// Defined in types of each Area
        /// Area NC_DDE: NCK DDE Connection ID
        /// PPU Axis Directory and NCK Mashine Data: NCK Channel Number
        /// Area NC_COMMON: For areas that have no block number the value 1 must be used
        [XmlElement]
        public NCK_Block Block { get; set; }

        /// <summary>
        /// Unit number
        /// Area NC_DDE: Unused
        /// PPU Axis Directory and NCK Mashine Data: Axis Number
        /// Area NC_COMMON: NCK Channel Number
        /// </summary>
        [XmlElement]
        public byte Unit { get; set; }

        /// <summary>
        /// Row in the PPU axis directory.
        /// Should always be 1 when NCK area is NC_DDE
        /// </summary>
        [XmlElement]
        public ushort Row { get; set; }

        /// <summary>
        /// Column in the PPU axis directory
        /// Should always be 1 when NCK area is NC_DDE
        /// For machine data to be specified by area NC_REAL, NC_INT, NC_BOOL and NC_STRNG,
        /// the column value gives the ordinal position of the axis or spindle in that axis directory,
        /// e.g. if you are interested in information relating to the second axis or spindle in your
        /// given axis directory, use ‘2’ as the value of Column in this call.
        /// </summary>
        [XmlElement]
        public ushort Column { get; set; }

        /// <summary>
        /// Use this parameter only if the NCKArea parameter is set to NC_DDE.
        /// Specifies the DDEVariableFormat to write the NC DDE Data
        /// </summary>
        [XmlElement]
        public NCK_DDEVarFormat DDEVarType { get; set; }

        /// <summary>
        /// Use this parameter only if the NCKArea parameter is set to NC_DDE.
        /// Specifies the expected Buffer for the data
        /// </summary>
        [XmlElement]
        public int BufferLength { get; set; }
        #endregion
    }
}
