using System.Windows.Media.Imaging;
using LanbeNo.Ui.Infrastructure;

namespace LanbeNo.Ui.Services
{
    /// <summary>
    /// A name a lookup provider found for a phone number, with the source it came from.
    /// </summary>
    public sealed class NameResolutionItem : ILanbeNoNameResolutionItem
    {
        /// <summary>
        /// Image and data object reference are optional.
        /// </summary>
        public NameResolutionItem(string name, string extension, NameResolutionSource source, BitmapImage image = null, string dataObjectReference = null)
        {
            Name = name;
            Extension = extension;
            Source = source;
            Image = image;
            DataObjectReference = dataObjectReference;
        }

        public string Name { get; }

        public string Extension { get; }

        public NameResolutionSource Source { get; }

        public BitmapImage Image { get; }

        public string DataObjectReference { get; }

        /// <summary>
        /// A whitespace name counts as none. HaveDataObjectReference only rejects null or empty, so
        /// a reference of " " counts as present.
        /// </summary>
        public bool HaveName => !string.IsNullOrWhiteSpace(Name);

        public bool HaveExtension => !string.IsNullOrWhiteSpace(Extension);

        public bool HaveImage => Image != null;

        public bool HaveDataObjectReference => !string.IsNullOrEmpty(DataObjectReference);

        public override string ToString() => $"'{Name}' {Extension} ({Source})";
    }
}
