/*
 * Base for objects that load from and save to XML text; it wraps strings in readers and writers
 * for the abstract overloads.
 */
using System.IO;
using System.Text;
using System.Xml;

namespace Welnolin.LanbeNo.Core
{
    public abstract class XmlObject
    {
        private static readonly XmlWriterSettings ms_XmlWriterSettings = new XmlWriterSettings() { OmitXmlDeclaration = true, Indent = false };
        internal abstract void Deserialize(XmlReader xr);
        internal abstract void Serialize(XmlWriter xw);
        internal void Deserialize(string xmlString)
        {
            // A null or empty string leaves the object unchanged.
            if (string.IsNullOrEmpty(xmlString))
                return;
            using (var sr = new StringReader(xmlString))
            using (var xr = XmlReader.Create(sr))
                this.Deserialize(xr);
        }
        internal string Serialize()
        {
            var sb = new StringBuilder();
            // The shared settings omit the XML declaration and indentation, and Flush runs before
            // sb is read.
            using (var xw = XmlWriter.Create(sb, ms_XmlWriterSettings))
            {
                this.Serialize(xw);
                xw.Flush();
            }
            return sb.ToString();
        }
    }
}
