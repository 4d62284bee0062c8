using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using LanbeNo.Tests.Platform;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;
using Microsoft.Win32;
using Xunit;

namespace LanbeNo.Tests.Headsets
{
    /// <summary>
    /// The plug-in finds the SDK through the registry, starts the SDK program stand-in (Wonder.exe)
    /// from the install folder and talks to it; the test plays the headset on a second connection.
    /// </summary>
    public class SennheiserTests
    {
        private const string VendorKey = @"SOFTWARE\Sennheiser Communications";

        [Fact]
        public void RegistersWithTheSdkAndAnAnswerFromTheHeadsetComesBack()
        {
            ProgramPlatform.Start();
            var dir = Path.Combine(ProgramPlatform.Folder, "SennheiserSdk");
            Directory.CreateDirectory(dir);
            // Overwrite is on, so a rerun finds the file already in place and still succeeds.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Wonder.exe"), Path.Combine(dir, "Wonder.exe"), true);
            // Port 0 lets the system choose a free port. The listener is stopped at once so the
            // SDK program can bind that port, which Configuration.xml tells it to use.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            File.WriteAllText(Path.Combine(dir, "Configuration.xml"), $"<Configuration><Port>{port}</Port></Configuration>");

            // An SDK installed on this machine is left alone.
            if (Registry.CurrentUser.OpenSubKey(VendorKey) != null)
                return;
            using (var key = Registry.CurrentUser.CreateSubKey(VendorKey + @"\Sennheiser SDK\Configs"))
            {
                // DestinationDir is where the plug-in looks for Wonder.exe and Configuration.xml.
                key.SetValue("CurrentVersion", "2.3.2400");
                key.SetValue("DestinationDir", dir);
            }
            try
            {
                var context = new RecordingHeadsetContext();
                using (var sennheiser = new LanbeNo.Ui.Sennheiser.Sennheiser())
                {
                    var actions = new BlockingCollection<HeadsetActionEventArgs>();
                    sennheiser.HeadsetEvent += (s, e) => actions.Add(e);
                    Assert.True(sennheiser.Initialize(context));
                    // The plug-in becomes functional only after it reaches the SDK program, so
                    // wait up to 5 s.
                    Assert.True(SpinWait.SpinUntil(() => sennheiser.IsFunctional, 5000));
                    Assert.Equal(HealthStatus.Ok, context.Health["sdkEstablished"]);

                    using (var headset = new TcpClient())
                    {
                        headset.Connect(IPAddress.Loopback, port);
                        var stream = headset.GetStream();
                        // A packet that never comes ends the read with an IOException after 5 s
                        // instead of hanging the test.
                        stream.ReadTimeout = 5000;
                        Read(stream, "EvtSocketConnected");

                        sennheiser.IncomingCall("c1", "100", "Bob");
                        // The headset must answer with the SDK's CallID. The plug-in must map that
                        // back to the softphone's id "c1".
                        var callId = (string)Read(stream, "ReqFirstIncomingCall").Element("CallID");
                        // Every packet ends with a NUL byte, the same framing Read expects.
                        var bytes = Encoding.UTF8.GetBytes($"<EvtInCallAccepted><SFID>0</SFID><CallID>{callId}</CallID></EvtInCallAccepted>\0");
                        stream.Write(bytes, 0, bytes.Length);

                        Assert.True(actions.TryTake(out var action, 5000));
                        Assert.Equal("c1", action.CallId);
                        Assert.Equal(HeadsetAction.AnswerButton, action.Action);

                        // The headset asks for the mute state; the answer comes from the muted call.
                        sennheiser.MuteCall("c1", true);
                        Read(stream, "ReqMuteHeadset");
                        // The response must echo IDForResponse 7, so the reply can be paired with
                        // this request.
                        bytes = Encoding.UTF8.GetBytes("<EvtGetSFMuteStatus><SFID>0</SFID><IDForResponse>7</IDForResponse></EvtGetSFMuteStatus>\0");
                        stream.Write(bytes, 0, bytes.Length);
                        var status = Read(stream, "RespSFMuteStatus");
                        Assert.Equal("7", (string)status.Element("IDForResponse"));
                        Assert.Equal("Yes", (string)status.Element("Mute"));
                    }
                }
            }
            finally
            {
                // This removes the whole vendor key. That key was created here, because the test
                // returns earlier when one already exists.
                Registry.CurrentUser.DeleteSubKeyTree(VendorKey);
            }
        }

        /// <summary>
        /// Reads NUL-terminated packets until one with the given name.
        /// </summary>
        private static XElement Read(Stream stream, string name)
        {
            // Packets with other names are skipped. Two NULs in a row give an empty packet, and
            // XElement.Load throws on it.
            while (true)
            {
                var packet = new MemoryStream();
                int b;
                // ReadByte gives 0 at a packet's end and -1 at the stream's end. The loop stops on
                // either, and the assert below fails on -1.
                while ((b = stream.ReadByte()) > 0)
                    packet.WriteByte((byte)b);
                Assert.NotEqual(-1, b);
                var element = XElement.Load(new MemoryStream(packet.ToArray()));
                if (element.Name.LocalName == name)
                    return element;
            }
        }
    }
}
