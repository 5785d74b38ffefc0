// Stand-in for a tool of the site: real tools are Windows programs that can't
// run here, so this one only prints the arguments it was given.
using System;

namespace Tool
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            Console.WriteLine("Tool ran with: " + string.Join(", ", args));
        }
    }
}
