/*
 * Reads the command line into a check method, a file pattern, filters and folders, then starts one
 * Comparer scan with subfolders included. A Windows Forms message loop keeps Main alive until the
 * scan completes. The completion handler then prints the status, the counts and each duplicate
 * group, and ends the loop, so Main returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using DuplicateFinder.Engine;
using DuplicateFinder.Filters;

namespace DuplicateFinder
{
    static class Program
    {
        /// <summary>
        /// Scans the folders given on the command line and prints the groups of duplicates.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            var comparer = new Comparer();
            var folders = new List<string>();
            var filters = new List<Filter>();
            string pattern = "*.*";

            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "-m")
                {
                    // Name matching ignores case, so "-m md5" is accepted; a name outside the enum
                    // makes Enum.Parse throw.
                    comparer.Method = (Comparer.CheckMethod)Enum.Parse(typeof(Comparer.CheckMethod), args[++i], true);
                }
                else if (args[i] == "-p")
                {
                    pattern = args[++i];
                }
                else if (args[i] == "-f")
                {
                    // Takes the next three arguments in order: "-f FileSize > 1024" gives
                    // PropertyName FileSize, Operator ">" and Value "1024".
                    filters.Add(new Filter { PropertyName = args[++i], Operator = args[++i], Value = args[++i] });
                }
                else
                {
                    // Any other argument, including an unknown flag, is taken as a folder.
                    folders.Add(args[i]);
                }
            }

            if (folders.Count == 0)
            {
                Console.WriteLine("Usage: DuplicateFinder.exe [-m MD5|CRC32|FileSize] [-p PATTERN] [-f PROPERTY OPERATOR VALUE]... FOLDER...");
                return;
            }

            comparer.RunWorkerCompleted += (sender, e) =>
            {
                Console.WriteLine(comparer.Status);
                Console.WriteLine("Files: {0}, scanned: {1}, duplicates: {2}", comparer.FilesCount, comparer.FilesCountScanned, comparer.DuplicatesFound);

                // Groups of one file hold no duplicate and are skipped.
                foreach (var group in comparer.FileList.Where(x => x.Value.Count > 1))
                {
                    Console.WriteLine(group.Key);

                    foreach (var file in group.Value)
                    {
                        Console.WriteLine("  " + file);
                    }
                }

                Application.ExitThread();
            };

            Console.CancelKeyPress += (sender, e) =>
            {
                // Keeps the process running, so the completion handler still prints what was found
                // before the stop.
                e.Cancel = true;
                comparer.CancelAsync();
            };

            // The workers raise their completion through this context, on the message loop below.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            comparer.Start(folders.ToArray(), true, pattern, filters);
            Application.Run();
        }
    }
}
