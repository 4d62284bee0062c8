/*
 * Converts protocol packages between XML and objects; every request, response, event and
 * acknowledgement type derives from SchemaBase. Deserialize reads the root element name first,
 * uses its first three letters to pick the Acknowledge, Response, Request or Events sub-namespace,
 * then loads the type named after that root. It returns null when no root, no type or no valid XML
 * is found. Serialize writes the instance as unindented XML with a declaration followed by a zero
 * byte, reusing one XmlSerializer per type from a shared cache. The stream passed in must support
 * seeking, since it is rewound before and after the root name is read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Welnolin;
using LanbeNo.Ui.Sennheiser.Resources;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace LanbeNo.Ui.Sennheiser.Packages {
  public abstract class SchemaBase {
    /// <summary>
    /// Returns null for an empty or unreadable root, an unknown type name or a failed parse; only
    /// the last two are logged.
    /// </summary>
    public static SchemaBase Deserialize(Stream stream) {
      string xmlRootName = GetRootElementName(stream);

      if (string.IsNullOrEmpty(xmlRootName)) {
        return null;
      }

      // For example, root "ReqCallHeld" gives prefix "REQ" and the type name
      // LanbeNo.Ui.Sennheiser.Packages.Request.ReqCallHeld, so the root name must equal the class
      // name exactly.
      string typeName = @"LanbeNo.Ui.Sennheiser.Packages.";

      string packageType = string.Empty;
      // Roots shorter than three letters keep an empty prefix and match no case below.
      if (xmlRootName.Length >= 3) {
        packageType = xmlRootName.Substring(0, 3).ToUpperInvariant();
      }

      // The prefix is compared in upper case, so "Req", "REQ" and "req" all map to Request; "RES"
      // covers the "Resp" roots.
      switch (packageType) {
        case "ACK":
          typeName += "Acknowledge.";
          break;
        case "RES":
          typeName += "Response.";
          break;
        case "REQ":
          typeName += "Request.";
          break;
        case "EVT":
          typeName += "Events.";
          break;
      }

      // With an unmatched prefix, the root name is appended directly after the base namespace.
      typeName += xmlRootName;
      // Only this assembly is searched, so package types must be declared in it.
      Type type = typeof(SchemaBase).Assembly.GetType(typeName);

      if (type == null) {
        Platform.Current.GetLogWriter("Sennheiser").Verbose("Failed to find type for " + typeName);
        return null;
      }

      // A new serializer is built on each call here, unlike Serialize, which caches one per type.
      XmlSerializer serializer = new XmlSerializer(type);

      // GetRootElementName rewound the stream in its finally block, so this reads from the start.
      try {
       var obj=serializer.Deserialize(stream);
        // An object that is not a SchemaBase comes back as null.
        return obj as SchemaBase;
      }
      catch (Exception e) {
        Platform.Current.GetLogWriter("Sennheiser").Error("Failed to Deserialize stream "+typeName,e);

        return null;
      }
    }

    /// <summary>
    /// The returned segment shares the MemoryStream's buffer, which can be longer than the data, so
    /// only the counted bytes hold the package.
    /// </summary>
    public ArraySegment<byte> Serialize() {
      Type type = GetType();
      XmlSerializer ser;
      // The first lookup runs without the lock; the second, under the lock, stops two threads from
      // both adding the same type, since Dictionary.Add throws on a duplicate key.
      if (!ms_XmlSerializers.TryGetValue(type, out ser)) {
        lock (ms_XmlSerializers) {
          if (!ms_XmlSerializers.TryGetValue(type, out ser)) {
            ms_XmlSerializers.Add(type, ser = new XmlSerializer(type));
          }
        }
      }

      // Since wonder needs UTF-8 as the encoding, a MemoryStream is used
      using (MemoryStream ms = new MemoryStream()) {
        // By default XmlWriter.Create leaves the stream open when the writer is disposed, so the
        // MemoryStream stays usable after this block.
        using (XmlWriter writer = XmlWriter.Create(ms, ms_XmlWriterSettings)) {
          ser.Serialize(writer, this);
          writer.Flush();
        }
        // The zero byte goes after the writer has been disposed, so it follows all of the XML and
        // marks its end.
        ms.WriteByte((byte)0);
        // The count includes the trailing zero byte.
        return new ArraySegment<byte>(ms.GetBuffer(), 0, (int)ms.Position);
      }
    }

    /// <summary>
    /// Yields the type name, a colon, then space-separated name=value pairs.
    /// </summary>
    public override string ToString() {
      StringBuilder sb = new StringBuilder();
      Type type = GetType();
      sb.Append(type.Name).Append(": ");

      // GetFields returns public fields only, not properties, so for the property-only request,
      // event and response types here the text after the colon stays empty.
      FieldInfo[] fields = type.GetFields();
      for (int i = 0, count = fields.Length; i < count; i++) {
        if (i > 0) {
          sb.Append(' ');
        }
        FieldInfo field = fields[i];
        sb.Append(field.Name);
        sb.Append('=');
        sb.Append(field.GetValue(this));
      }

      return sb.ToString();
    }

    /// <summary>
    /// Returns the local name of the first node that is not a declaration, processing instruction
    /// or whitespace; null when the stream ends first; and an empty string when reading throws.
    /// </summary>
    private static string GetRootElementName(Stream stream) {
      try {
        stream.Seek(0, SeekOrigin.Begin);
        new StreamReader(stream).ReadToEnd();
        stream.Seek(0, SeekOrigin.Begin);

        // By default the XmlReader does not close the stream it reads, so Deserialize can still
        // use the stream afterwards.
        using (XmlReader reader = XmlReader.Create(stream)) {
          if (reader.Read()) {
            // Skipping these leaves the reader on the first element, whose name selects the type.
            while (reader.NodeType == XmlNodeType.ProcessingInstruction ||
                reader.NodeType == XmlNodeType.Whitespace ||
                reader.NodeType == XmlNodeType.XmlDeclaration) {
              if (!reader.Read()) {
                return null;
              }
            }
            return reader.LocalName;
          }
        }
      }

      catch (Exception) {
        // Deserialize treats this empty string the same as null and returns null.
        return "";
      }
      finally {
        // Runs on every exit path, so Deserialize always starts reading at the beginning of the
        // stream.
        stream.Seek(0, SeekOrigin.Begin);
      }

      // Reached only when the first Read call finds no node at all.
      return null;
    }

    /// <summary>
    /// Shared by all package types and keyed by the concrete runtime type; new entries are added
    /// only under a lock on this dictionary.
    /// </summary>
    private static readonly IDictionary<Type, XmlSerializer> ms_XmlSerializers = new Dictionary<Type, XmlSerializer>();

    // Using UTF-8 encoding and no indenting to save on some bytes and processing time
    private static readonly XmlWriterSettings ms_XmlWriterSettings = new XmlWriterSettings {
      Indent = false,
      OmitXmlDeclaration = false
    };
  }
}
