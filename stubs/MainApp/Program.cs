// Stand-in for the main application that AutoUpdate keeps up to date and starts after a check
// or an update: it only says that it started.
using System;

namespace MainApp
{
    static class Program
    {
        static void Main()
        {
            Console.WriteLine("MainApp started");
        }
    }
}
