using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Welnolin;

namespace LanbeNo.Ui.Sennheiser.Configuration
{
    /// <summary>
    /// Reads the ports the SDK program listens on from Configuration.xml in its install folder
    /// (&lt;Configuration&gt;&lt;Port&gt;n&lt;/Port&gt;...&lt;/Configuration&gt;). The file is read again on every
    /// request, so a changed file is picked up on the next connect and reported through
    /// ConfigurationChanged.
    /// </summary>
    internal class ConfigurationManager : IConfigurationManager
    {
        internal const string FileName = "Configuration.xml";

        private readonly string _path;
        private readonly LogWriter _log;
        private int[] _ports = new int[0];

        public event EventHandler ConfigurationChanged;

        public ConfigurationManager(string installDir, LogWriter log)
        {
            _path = Path.Combine(installDir, FileName);
            _log = log;
        }

        public IReadOnlyList<int> Ports
        {
            get
            {
                int[] ports;
                try
                {
                    ports = XDocument.Load(_path).Descendants("Port").Select(p => (int)p).ToArray();
                }
                catch (Exception e)
                {
                    _log.Warn($"Unable to read the SDK ports from '{_path}'", e);
                    ports = new int[0];
                }

                if (!ports.SequenceEqual(_ports))
                {
                    _ports = ports;
                    ConfigurationChanged?.Invoke(this, EventArgs.Empty);
                }
                return ports;
            }
        }

        public void Dispose()
        {
            ConfigurationChanged = null;
        }
    }
}
