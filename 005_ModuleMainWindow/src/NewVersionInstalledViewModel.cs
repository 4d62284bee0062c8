/*
 * Supplies the new-version window's heading and content. Title combines the localized what's-new
 * text with the entry assembly's version, adding its informational version in parentheses when
 * that is non-blank. The document stream comes from the client's whitelabel service, captured once
 * at construction.
 */
using Welnolin;
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow
{
    public class NewVersionInstalledViewModel : BaseViewModel
    {
        private readonly IWhitelabelService _whitelabelService;

        /// <summary>
        /// ModuleMainWindowModule.Client must already be set, because its WhitelabelService is read
        /// here.
        /// </summary>
        public NewVersionInstalledViewModel()
        {
            _whitelabelService = ModuleMainWindowModule.Client.WhitelabelService;
        }

        public string Title
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(VersionSuffix))
                {
                    return LanbeNo.Ui.Infrastructure.Properties.Resources.WhatsNewIn + " " + Version + " (" + VersionSuffix + ")?";
                }

                return LanbeNo.Ui.Infrastructure.Properties.Resources.WhatsNewIn + " " + Version + "?";
            }
        }

        public string Version
        {
            get
            {
                return Assembly.GetEntryAssembly().GetName().Version.ToString();
            }
        }

        public string VersionSuffix
        {
            get
            {
                var v = Assembly.GetEntryAssembly().GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false) as AssemblyInformationalVersionAttribute[];

                return v[0].InformationalVersion;
            }
        }

        public Stream GetWhatsNewDocumentStream()
        {
            return _whitelabelService.GetWhatsNewDocumentStream();
        }
    }
}
