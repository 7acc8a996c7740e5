// The start: does the loader's and the game's part for the plug-in (filled in as the stand-ins land).
using System;

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            string line;
            while ((line = Console.ReadLine()) != null) Console.WriteLine(line);
        }
    }
}
