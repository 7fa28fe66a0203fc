using System;

namespace GitHubStub
{
    // SKELETON: owned by the stubs helper.
    static class Program
    {
        static int Main(string[] args) { return 0; }
    }
}
