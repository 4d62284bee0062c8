/*
 * View model that supplies the what's-new document as a stream.
 */
using System.IO;

namespace LanbeNo.Ui.Infrastructure
{
    public interface IWhatsNewViewModel : IViewModel
    {
        Stream GetWhatsNewDocumentStream();
    }
}
