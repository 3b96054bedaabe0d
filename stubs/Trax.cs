// A stand-in for the packaged Trax browser build, which is another program and is not rebuilt
// here. It only records that it was started: one line with its working directory and its
// arguments, appended to trax-started.log in its working directory.
using System;
using System.IO;

namespace TraxStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string dir = Environment.CurrentDirectory;
            File.AppendAllText(Path.Combine(dir, "trax-started.log"), dir + "\t" + string.Join(" ", args) + Environment.NewLine);
        }
    }
}
