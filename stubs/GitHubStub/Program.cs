// Stands in for GitHub (GitHubServer) and for the browser (Browser), for stubs/run and stubs/browser.
// GitHubStub.exe [--port N] [--user LOGIN] [--token-seconds S]   serves until killed
// GitHubStub.exe --open URL                                        opens URL and clicks through
using System;
using System.Threading;

namespace GitHubStub
{
    static class Program
    {
        static int Main(string[] args)
        {
            int port = 47700, seconds = 28800;
            string user = "sample-user";
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--open") return Browser.Open(args[i + 1]);
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                else if (args[i] == "--user") user = args[i + 1];
                else if (args[i] == "--token-seconds") seconds = int.Parse(args[i + 1]);
                else { Console.Error.WriteLine("usage: GitHubStub.exe [--port N] [--user LOGIN] [--token-seconds S] | --open URL"); return 2; }
            }
            var server = new GitHubServer(user, seconds);
            server.Start(port);
            Console.WriteLine("GitHub stand-in for " + user + " at " + server.BaseUrl);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
