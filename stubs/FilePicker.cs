/*
 * Stand-in for the desktop's file dialog: reads one path from standard input and returns it when
 * that file exists, else an empty string.
 */
namespace ElroRia;

internal static class FilePicker
{
    public static string PickFile()
    {
        string path = Console.ReadLine() ?? string.Empty;
        return File.Exists(path) ? path : string.Empty;
    }
}
