// Stand-in for the product's real setup, which the updater downloads and starts.
// It only shows that it ran: it writes the time and its arguments to SetupRan.txt beside itself.
using System;
using System.IO;

namespace SelbeRex.Stubs
{
    static class Program
    {
        static void Main(string[] args)
        {
            string folder = Path.GetDirectoryName(typeof(Program).Assembly.Location);
            File.WriteAllText(Path.Combine(folder, "SetupRan.txt"), DateTime.Now.ToString("o") + " " + String.Join(" ", args));
        }
    }
}
