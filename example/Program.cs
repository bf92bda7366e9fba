// Does the host's part: hands each request file to one PluginEntry and prints what comes back.
using System;
using System.IO;
using System.Threading;
using ThinkAPSPlugin;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            PluginEntry plugin = new PluginEntry();
            // Never set anywhere here, and this one instance is passed with every request.
            ManualResetEvent neverSet = new ManualResetEvent(false);
            foreach (string file in args)
            {
                Console.WriteLine("== " + file);
                // The whole file is the request XML. Each intermediate response the plugin pushes
                // is printed and answered with true.
                string response = plugin.HandleAppRequest(File.ReadAllText(file), intermediate =>
                {
                    Console.WriteLine("-- intermediate response:");
                    Console.WriteLine(intermediate);
                    return true;
                }, neverSet);
                // A null result is reported as no handler taking the request.
                Console.WriteLine(response == null ? "No handler took the request." : "-- final response:\n" + response);
            }
        }
    }
}
