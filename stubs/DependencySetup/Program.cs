// Stand-in for the redistributable installers that the installer bundles (the DirectX web setup
// and the Visual C++ 2015 x64 redistributable), which can't be had: it records the arguments it
// was started with, as one line, in DependencySetup.log in the temporary folder, and exits 0.
using System;
using System.IO;

namespace DependencySetup
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            File.AppendAllText(Path.Combine(Path.GetTempPath(), "DependencySetup.log"), string.Join(" ", args) + Environment.NewLine);
            return 0;
        }
    }
}
