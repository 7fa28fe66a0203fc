// Stands in for GitHub (GitHubServer) and for the browser (Browser), for stubs/run and stubs/browser.
// GitHubStub.exe [--port N] [--user LOGIN] [--token-seconds S] [--all-repos] [--links DIR]   serves until killed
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
            string user = "sample-user", links = null;
            bool allRepos = false;
            for (int i = 0; i < args.Length; i += 2)
            {
                if (args[i] == "--all-repos") { allRepos = true; i--; continue; }
                if (i + 1 == args.Length) break;
                if (args[i] == "--open") return Browser.Open(args[i + 1]);
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                else if (args[i] == "--user") user = args[i + 1];
                else if (args[i] == "--token-seconds") seconds = int.Parse(args[i + 1]);
                else if (args[i] == "--links") links = args[i + 1];
                else { Console.Error.WriteLine("usage: GitHubStub.exe [--port N] [--user LOGIN] [--token-seconds S] [--all-repos] [--links DIR] | --open URL"); return 2; }
            }
            var server = new GitHubServer(user, seconds) { AllRepos = allRepos, Links = links };
            server.Start(port);
            Console.WriteLine("GitHub stand-in for " + user + " at " + server.BaseUrl);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
