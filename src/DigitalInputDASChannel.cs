/*
 * Describes a digital input channel with an enable flag, user number, description and scale. Its
 * XML read and write only call InputDASChannel, so these four properties are neither written to
 * nor restored from XML.
 */
using System;
using System.Xml;

namespace RALMEDEX.DASLib.Service
{
    [Serializable]
    public class DigitalInputDASChannel : InputDASChannel
    {
        public bool Enabled { get; set; }

        public int UserNumber { get; set; }

        public string Description { get; set; }

        public double Scale { get; set; }

        public DigitalInputDASChannel(DASModule owner, int channelNumber) : base(owner, channelNumber)
        {
        }

        public DigitalInputDASChannel()
        {
        }

        public override void WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);
        }

        public override void ReadXml(XmlReader reader)
        {
            base.ReadXml(reader);
        }
    }
}
