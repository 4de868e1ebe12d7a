// Stand-in for the DORRIRA game client (BrisaVioRO.exe), which cannot run here: it records each
// start (its arguments and working folder) in lancements.txt beside itself, then exits.
using System;
using System.IO;

static class Program
{
    static int Main(string[] args)
    {
        string dir = Path.GetDirectoryName(typeof(Program).Assembly.Location);
        File.AppendAllText(Path.Combine(dir, "lancements.txt"),
            string.Join(" ", args) + "\t" + Environment.CurrentDirectory + Environment.NewLine);
        return 0;
    }
}
