/*
 * Steps and outcomes of an image download, with None as the default value 0.
 */
namespace LanbeNo.Ui.Infrastructure
{
    public enum ImageDownloadStatus
    {
        None,
        Downloading,
        Downloaded,
        NoDataObject,
        NoImage,

        DownloadFailed,

        ImageInvalid
    }
}
