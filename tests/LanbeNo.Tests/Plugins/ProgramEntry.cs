using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using LanbeNo.Tests.Platform;

namespace LanbeNo.Tests.Plugins
{
    /// <summary>
    /// The test domain has no entry assembly, while the plug-in loaders look for the plug-ins
    /// beside it. Start writes an empty program (version 1.0.0.0) into a folder of its own and runs
    /// it once, which makes it the domain's entry assembly, then copies the given plug-ins beside
    /// it. Only these load: under Mono a plug-in's instance lock outlives its Dispose, so a plug-in
    /// loaded here could not be started again by its own tests. Disposing what Start returns removes
    /// the copies, so the clients of later tests load none of them.
    /// </summary>
    internal static class ProgramEntry
    {
        public static readonly string Folder = Path.Combine(ProgramPlatform.Folder, "Program");
        private static readonly object ms_lock = new object();

        public static IDisposable Start(params string[] plugins)
        {
            lock (ms_lock)
            {
                if (Assembly.GetEntryAssembly() == null)
                {
                    Directory.CreateDirectory(Folder);
                    var name = new AssemblyName("TestProgram") { Version = new Version(1, 0, 0, 0) };
                    var assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(name, AssemblyBuilderAccess.Save, Folder);
                    var type = assembly.DefineDynamicModule(name.Name, "TestProgram.exe").DefineType("Program", TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed);
                    var main = type.DefineMethod("Main", MethodAttributes.Public | MethodAttributes.Static, typeof(void), Type.EmptyTypes);
                    main.GetILGenerator().Emit(OpCodes.Ret);
                    type.CreateType();
                    assembly.SetEntryPoint(main);
                    assembly.DefineVersionInfoResource();
                    assembly.Save("TestProgram.exe");
                    AppDomain.CurrentDomain.ExecuteAssembly(Path.Combine(Folder, "TestProgram.exe"));
                }
                foreach (var plugin in plugins)
                    File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, plugin), Path.Combine(Folder, plugin), true);
            }
            return new Copies(plugins);
        }

        private sealed class Copies : IDisposable
        {
            private readonly string[] m_Plugins;

            public Copies(string[] plugins) => m_Plugins = plugins;

            public void Dispose()
            {
                foreach (var plugin in m_Plugins)
                    File.Delete(Path.Combine(Folder, plugin));
            }
        }
    }
}
