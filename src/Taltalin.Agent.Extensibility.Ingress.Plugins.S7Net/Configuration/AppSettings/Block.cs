/*
 * Configuration of one polled S7 memory block, bound from XML: the memory area and address to
 * read, the start byte, settings such as PollingTimeMs and ByteCount, and the Variables the bytes
 * are split into. Each address accepts two element spellings, and the XmlIgnore properties below
 * merge them.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using S7.Net;

namespace Taltalin.Agent.Extensibility.Ingress.Plugins.S7Net.Configuration.AppSettings
{
    public class Block
    {
        [XmlElement]
        public DataType S7MemoryType { get; set; }
        [XmlElement(ElementName = "S7MemoryAdress")]
        public int InternalPropertyS7MemoryAddress1 { get; set; }
        [XmlElement(ElementName = "S7MemoryAddress")]
        public int InternalPropertyS7MemoryAddress2 { get; set; }
        [XmlElement(ElementName = "StartByteAdress")]
        public int InternalPropertyStartByteAddress1 { get; set; }
        [XmlElement(ElementName = "StartByteAddress")]
        public int InternalPropertyStartByteAddress2 { get; set; }
        [XmlElement]
        public int PollingTimeMs { get; set; }
        [XmlArray]
        public List<Variable> Variables { get; set; }
        [XmlElement]
        public string DisplayName { get; set; }
        [XmlElement]
        public int ByteCount { get; set; }
        [XmlElement]
        public bool OnlySendChanges { get; set; }

        /// <summary>
        /// Returns the S7MemoryAddress element unless it is 0, and otherwise the S7MemoryAdress
        /// one. S7MemoryAdress 5 alone gives 5, and both 5 and 7 give 7. An explicit 0 therefore
        /// falls back. The setter only writes the S7MemoryAddress value.
        /// </summary>
        [XmlIgnore]
        public int S7MemoryAddress
        {
            get
            {
                if (InternalPropertyS7MemoryAddress2 == 0)
                {
                    return InternalPropertyS7MemoryAddress1;
                }
                return InternalPropertyS7MemoryAddress2;
            }
            set
            {
                InternalPropertyS7MemoryAddress2 = value;
            }
        }

        /// <summary>
        /// Same fallback rule as S7MemoryAddress, applied to the start byte.
        /// </summary>
        [XmlIgnore]
        public int StartByteAddress
        {
            get
            {
                if (InternalPropertyStartByteAddress2 == 0)
                {
                    return InternalPropertyStartByteAddress1;
                }
                return InternalPropertyStartByteAddress2;
            }
            set
            {
                InternalPropertyStartByteAddress2 = value;
            }
        }
    }
}
