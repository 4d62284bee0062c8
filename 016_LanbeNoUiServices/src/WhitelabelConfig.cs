/*
 * Describes the XML shape of the whitelabel configuration: a root element with optional what's-new
 * and user-guide URL elements, each with a title attribute and the address as element text.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using Welnolin;
using Welnolin.Web;
using Prism.Ioc;
using Prism.Regions;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;

namespace LanbeNo.Ui.Services
{
    [XmlRoot("whitelabel")]
    public sealed class WhitelabelConfig
    {
        [XmlElement(ElementName = "whats-new-url", Type = typeof(WhiteLabelUrl))]
        public WhiteLabelUrl WhatsNewUrl { get; set; }

        [XmlElement(ElementName = "userguide-url", Type = typeof(WhiteLabelUrl))]
        public WhiteLabelUrl UserGuideUrl { get; set; }
    }

    public sealed class WhiteLabelUrl
    {
        [XmlAttribute(AttributeName = "title")]
        public string Title { get; set; }

        [XmlIgnore]
        public Uri AddressUri { get; set; }

        [XmlText]
        public string AddressString
        {
            get => AddressUri?.ToString() ?? "";
            // Null or empty text gives a null AddressUri, and the getter writes an empty string
            // back. Any non-empty text must be an absolute URI, or the Uri constructor throws
            // during deserialization.
            set => AddressUri = value is object && value.Any() ? new Uri(value) : null;
        }
    }
}
