using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using LanbeNo.Ui;
using LanbeNo.Ui.Services;
using Welnolin.Runtime.Platform.ClassicWindowsDesktop;
using Xunit;

namespace LanbeNo.Tests.App
{
    /// <summary>
    /// App.OnStartup's platform start, up to where WPF takes over, in domains of their own (the
    /// platform is one per domain), each with an empty program as its entry assembly in the place
    /// of LanbeNo.Ui.exe.
    /// </summary>
    public class ProgramStartTests
    {
        public sealed class Program : MarshalByRefObject
        {
            public string Start(string programPath, string instanceName)
            {
                AppDomain.CurrentDomain.ExecuteAssembly(programPath);
                var settings = LanbeNoPlatformSettings.Initialize(instanceName);
                settings.Application = new SingleInstanceApplication();
                CWDPlatform.Initialize(settings);
                return global::Welnolin.Platform.Current.Configure().Value.ToString();
            }

            public void Stop() => global::Welnolin.Platform.Current.Dispose();
        }

        /// <summary>
        /// The first start of a name starts; a second one (another thread, as another process
        /// would be) finds it and exits.
        /// </summary>
        [Fact]
        public void ASecondStartOfTheSameNameExits()
        {
            var folder = Path.Combine(Path.GetTempPath(), "LanbeNo.Tests-" + Guid.NewGuid().ToString("N"));
            var name = "Test" + Guid.NewGuid().ToString("N");
            var config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
            var first = AppDomain.CreateDomain("first", null, AppDomain.CurrentDomain.SetupInformation);
            var second = AppDomain.CreateDomain("second", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                var programPath = WriteProgram(folder);
                var firstProgram = Create(first);
                var secondProgram = Create(second);

                Assert.Equal("Start", firstProgram.Start(programPath, name));
                string result = null;
                var thread = new Thread(() => result = secondProgram.Start(programPath, name));
                thread.Start();
                thread.Join();
                Assert.Equal("Exit", result);

                secondProgram.Stop();
                firstProgram.Stop();
            }
            finally
            {
                // The domains stay loaded (their platforms are stopped): Mono 6.8's AppDomain.Unload
                // frees what a domain compiled for a delegate in shared generic code while other
                // domains still use it, and the test domain's own platform (_CSCoreRenderDevice<T>)
                // then crashes.
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Welnolin\" + name, false);
            }
        }

        private static Program Create(AppDomain domain)
            => (Program)domain.CreateInstanceAndUnwrap(typeof(Program).Assembly.FullName, typeof(Program).FullName);

        /// <summary>
        /// An empty program with the version attributes LanbeNoPlatformSettings reads.
        /// </summary>
        private static string WriteProgram(string folder)
        {
            Directory.CreateDirectory(folder);
            var name = new AssemblyName("LanbeNoProgram") { Version = new System.Version(1, 0, 0, 0) };
            var assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(name, AssemblyBuilderAccess.Save, folder);
            assembly.SetCustomAttribute(new CustomAttributeBuilder(typeof(AssemblyInformationalVersionAttribute).GetConstructor(new[] { typeof(string) }), new object[] { "1.0.0" }));
            var type = assembly.DefineDynamicModule(name.Name, name.Name + ".exe").DefineType("Program", TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed);
            var main = type.DefineMethod("Main", MethodAttributes.Public | MethodAttributes.Static, typeof(void), Type.EmptyTypes);
            main.GetILGenerator().Emit(OpCodes.Ret);
            type.CreateType();
            assembly.SetEntryPoint(main);
            assembly.Save(name.Name + ".exe");
            return Path.Combine(folder, name.Name + ".exe");
        }
    }
}
