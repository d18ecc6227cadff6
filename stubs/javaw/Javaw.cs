// Stand-in for Java 17 and the Minecraft client it would run: the stand-in update server ships it
// as <folder>/bin/javaw.exe. It writes the arguments it got, one a line, into
// javaw-arguments.txt in its working folder (the game folder) and exits.
using System.IO;

internal static class Javaw {
    private static void Main(string[] args) {
        // Written whole under another name first, so a reader never sees half of it.
        File.WriteAllLines("javaw-arguments.part", args);
        File.Delete("javaw-arguments.txt");
        File.Move("javaw-arguments.part", "javaw-arguments.txt");
    }
}
