// Stand-in for the BepInEx plug-in loader's log source: plain, lets the plug-in run; not the loader.
namespace BepInEx.Logging
{
    // Writes "[Level  :Source] message" lines to standard output, as the loader's console does.
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data)
        {
            Write("Info", data);
        }

        public void LogWarning(object data)
        {
            Write("Warning", data);
        }

        private void Write(string level, object data)
        {
            System.Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
        }
    }
}
