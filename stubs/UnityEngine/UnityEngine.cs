// A plain stand-in for the game engine's UnityEngine assembly. The engine does not run on these
// machines, so this holds only the members that src/PartySharing.cs calls, enough for the scripts
// to build and run outside the engine.
using System;
using System.IO;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message)
        {
            Console.Out.WriteLine(message);
        }

        // Warnings and errors go to standard error so that they stay apart from a program's output.
        public static void LogWarning(object message)
        {
            Console.Error.WriteLine(message);
        }

        public static void LogError(object message)
        {
            Console.Error.WriteLine(message);
        }
    }

    public static class Application
    {
        /// <summary>
        /// The engine gives a per-user data folder here. Outside the engine the current directory
        /// stands in for it.
        /// </summary>
        public static string persistentDataPath
        {
            get
            {
                return Directory.GetCurrentDirectory();
            }
        }
    }
}
