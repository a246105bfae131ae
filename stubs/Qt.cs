/*
 * Stand-in for the Qt bridge host, which is not part of this source. IgnoreAttribute marks what the
 * bridge keeps out of QML and does nothing here. Qml writes one line naming the window it would
 * load, and waits for standard input to close in place of the QML event loop.
 */
namespace Qt
{
    [AttributeUsage(AttributeTargets.All)]
    public sealed class IgnoreAttribute : Attribute
    {
    }
}

namespace Qt.Quick
{
    public static class Qml
    {
        public static void LoadFromRootModule(string path)
        {
            Console.WriteLine($"QML stand-in: the UI of root module {(global::Qt.Qml.Modules.Root)} would load from {path}");
        }

        /// <summary>
        /// Blocks until standard input closes or the timeout in milliseconds passes; -1 waits without
        /// a timeout.
        /// </summary>
        public static void WaitForExit(int timeout)
        {
            Task.Run(() =>
            {
                while (Console.In.ReadLine() != null)
                {
                }
            }).Wait(timeout);
        }
    }
}
