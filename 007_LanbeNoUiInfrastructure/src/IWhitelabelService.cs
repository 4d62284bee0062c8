/*
 * Service that exposes a user guide URI and the what's-new document as a stream.
 */
using System;
using System.IO;
using System.Windows;

namespace LanbeNo.Ui.Infrastructure
{
    public interface IWhitelabelService : ILanbeNoService
    {
        Uri UserGuideUri { get; }

        Stream GetWhatsNewDocumentStream();
    }
}
