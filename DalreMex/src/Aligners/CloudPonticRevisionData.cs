/*
 * Holds a pontic's revision settings for XML serialization, mapping each property to a hyphenated
 * element name such as "start-stage"; EndStage is nullable, unlike StartStage.
 */
using System.Xml.Serialization;

namespace DalreMex.Aligners
{
    class CloudPonticRevisionData
    {
        public CloudPonticRevisionData()
        {

        }
        [XmlElement("shape")]
        public PonticShape Shape { get; set; }
        [XmlElement("static")]
        public bool IsStatic { get; set; }
        [XmlElement("my-tooth")]
        public string MyTooth { get; set; }
        [XmlElement("start-stage")]
        public int StartStage { get; set; }
        [XmlElement("end-stage")]
        public int? EndStage { get; set; }
        [XmlElement("print-only")]
        public bool PrintOnly { get; set; }


    }


}
