using System;
using System.Diagnostics;
using System.Reflection;
using GameWork;
using Inversion2D;

namespace Game.Tests
{
    // GameWork finds the game's types in Inversion2DCode and in the assembly named like the
    // process (TypeHelpers.SetGameCodeAssembly). Under the test host that process is the host, so
    // its name is answered with the game program, as if Paperbound.exe were running.
    static class GameAssemblies
    {
        static GameAssemblies()
        {
            string host = Process.GetCurrentProcess().ProcessName;
            AppDomain.CurrentDomain.AssemblyResolve += delegate(object sender, ResolveEventArgs e)
            {
                return new AssemblyName(e.Name).Name == host ? typeof(InversionGame).Assembly : null;
            };
        }

        public static void Register()
        {
            TypeHelpers.SetGame(null, "Inversion2D");
            TypeHelpers.SetGameAssembly(typeof(InversionGame).Assembly);
            TypeHelpers.SetGameCodeAssembly("Inversion2D");
        }
    }
}
