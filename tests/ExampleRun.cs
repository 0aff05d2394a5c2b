using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace com.ca.gd.asp.tests
{
    /// <summary>
    /// Runs the example program in a process of its own, since the tracers keep their settings in
    /// statics: one profile, one request.
    /// </summary>
    internal sealed class ExampleRun
    {
        /// <summary>What the program printed, a line each.</summary>
        public readonly List<String> fLines;

        /// <summary>The agent's log.</summary>
        public readonly String fLog;

        public ExampleRun(String profile, String className, String url, params String[] options)
        {
            String[] args = new[] { profileFile(profile), className, url }.Concat(options).ToArray();
            ProcessStartInfo start = new ProcessStartInfo("mono")
            {
                Arguments = "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Example.exe") + "\" " + String.Join(" ", args.Select(a => "\"" + a + "\"")),
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process process = Process.Start(start))
            {
                System.Threading.Tasks.Task<String> log = process.StandardError.ReadToEndAsync();
                fLines = process.StandardOutput.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                fLog = log.Result;
                process.WaitForExit();
            }
        }

        /// <summary>A profile file holding the given lines, separated by '\n'.</summary>
        public static String profileFile(String profile)
        {
            String file = Path.GetTempFileName();
            File.WriteAllText(file, profile);
            return file;
        }

        /// <summary>The trace parameters that the program printed: every line but the metric's.</summary>
        public List<String> parameters()
        {
            return fLines.Where(l => !l.StartsWith("metric: ")).ToList();
        }
    }
}
