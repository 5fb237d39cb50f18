// Stand-in for MelonLoader's logger: writes each line to the console as the loader's console shows it.
namespace MelonLoader
{
    public static class MelonLogger
    {
        public static void Msg(string message) => Write(null, "", message);
        public static void Warning(string message) => Write(null, "[WARNING] ", message);
        public static void Error(string message) => Write(null, "[ERROR] ", message);

        internal static void Write(string section, string level, string message)
        {
            string name = section == null ? "" : $"[{section}] ";
            Console.Out.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] {name}{level}{message}");
        }

        /// <summary>A mod's own logger, which puts the mod's name before each line.</summary>
        public class Instance
        {
            private readonly string name;

            public Instance(string name) => this.name = name;

            public void Msg(string message) => Write(name, "", message);
            public void Warning(string message) => Write(name, "[WARNING] ", message);
            public void Error(string message) => Write(name, "[ERROR] ", message);
        }
    }
}
