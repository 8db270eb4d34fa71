// Stand-in for EEex's InfinityLoader.exe, which starts Baldur's Gate: Enhanced Edition with EEex.
// The game can't run here: it notes in InfinityLoader.log, in the folder it was started in, that
// the game would have started there.
using System;
using System.IO;

internal static class Program
{
    private static void Main(string[] args)
    {
        File.AppendAllText("InfinityLoader.log", DateTime.Now.ToString("s") + " Baldur's Gate started in " + Environment.CurrentDirectory + Environment.NewLine);
    }
}
