/*
 * Runs the Comparer against a fresh temporary folder of five small files with known content, sizes
 * and write times, and checks its status, counts and the files it puts in FileList. Scan starts
 * one scan with no synchronization context and blocks until the completion event fires, so each
 * test reads the results on its own thread. Names turns full paths into sorted relative names
 * joined by "|" for exact comparison, and Dispose deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DuplicateFinder.Engine;
using DuplicateFinder.Filters;
using Xunit;

namespace DuplicateFinder.Tests
{
    public class ComparerTests : IDisposable
    {
        /// <summary>
        /// A new GUID for each instance; xUnit builds one instance per test, so no two tests share
        /// files.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Three identical files (two in a subfolder with capitals in its path), one of the same
        /// length with other content, and one shorter file with a third extension.
        /// </summary>
        public ComparerTests()
        {
            // WriteAllText writes these ASCII strings as one byte per character, so the "hello"
            // and "world" files are 5 bytes and e.dat is 2. Only a.txt is dated before 2010.
            Write("a.txt", "hello", 2000);
            Write("Sub/B.txt", "hello", 2020);
            Write("Sub/c.txt", "hello", 2020);
            Write("d.log", "world", 2020);
            Write("e.dat", "hi", 2020);
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        private void Write(string name, string content, int year)
        {
            var path = Path.Combine(root, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            // Set after writing, because writing the file updates its time.
            File.SetLastWriteTime(path, new DateTime(year, 1, 1));
        }

        private Comparer Scan(Comparer comparer, bool includeSubDirs, params Filter[] filters)
        {
            var done = new ManualResetEventSlim();
            // Completion is raised on the thread pool, not on the test runner's context.
            SynchronizationContext.SetSynchronizationContext(null);
            comparer.RunWorkerCompleted += (sender, e) => done.Set();
            comparer.Start(new[] { root }, includeSubDirs, "*.*", filters.ToList());
            // The timeout turns a scan that never completes into a failed test instead of a hang.
            Assert.True(done.Wait(TimeSpan.FromSeconds(30)));
            return comparer;
        }

        private string Names(IEnumerable<string> files)
        {
            // Cuts off the root and its separator. Ordinal order puts capitals first, so
            // "Sub/B.txt" sorts before "Sub/c.txt", and both before "a.txt".
            return string.Join("|", files.Select(x => x.Substring(root.Length + 1)).OrderBy(x => x, StringComparer.Ordinal));
        }

        [Theory]
        [InlineData(Comparer.CheckMethod.MD5, "Sub/B.txt|Sub/c.txt|a.txt", 2)]
        [InlineData(Comparer.CheckMethod.CRC32, "Sub/B.txt|Sub/c.txt|a.txt", 2)]
        [InlineData(Comparer.CheckMethod.FileSize, "Sub/B.txt|Sub/c.txt|a.txt|d.log", 3)]
        public void ScanGroupsDuplicatesByMethod(Comparer.CheckMethod method, string group, int duplicates)
        {
            var comparer = Scan(new Comparer { Method = method }, true);

            Assert.Equal("Complete!", comparer.Status);
            Assert.Equal(5, comparer.FilesCount);
            Assert.Equal(5, comparer.FilesCountScanned);
            // Equals the group size less one: three equal contents give 2, and four 5-byte files
            // give 3.
            Assert.Equal(duplicates, comparer.DuplicatesFound);
            Assert.Equal(group, Names(comparer.FileList.Values.Single(x => x.Count > 1)));
        }

        /// <summary>
        /// The "TX" and "sub" cases show FileExtension and FilePath matching while ignoring case,
        /// and the "d.log" case shows that FilePath includes the file name. "log" without a dot
        /// equals the extension of d.log.
        /// </summary>
        [Theory]
        [InlineData("FileSize", ">", "2", "Sub/B.txt|Sub/c.txt|a.txt|d.log")]
        [InlineData("FileSize", "=", "2", "e.dat")]
        [InlineData("FileSize", "<", "5", "e.dat")]
        [InlineData("FileSize", ">", "2", "Sub/B.txt|Sub/c.txt|a.txt|d.log", "<", "6")]
        [InlineData("FileExtension", "Contains", "tx", "Sub/B.txt|Sub/c.txt|a.txt")]
        [InlineData("FileExtension", "Does not contain", "tx", "d.log|e.dat")]
        [InlineData("FileExtension", "Does not contain", "TX", "e.dat", "Does not contain", "lo")]
        [InlineData("FileExtension", "Equal", "log", "d.log")]
        [InlineData("FilePath", "Contains", "sub", "Sub/B.txt|Sub/c.txt")]
        [InlineData("FilePath", "Does not contain", "sub", "a.txt|d.log|e.dat")]
        [InlineData("FilePath", "Does not contain", "Sub", "a.txt|e.dat", "Does not contain", "d.log")]
        [InlineData("LastModified", "Before", "2010-01-01", "a.txt")]
        [InlineData("LastModified", "After", "2010-01-01", "Sub/B.txt|Sub/c.txt|d.log|e.dat")]
        [InlineData("LastModified", "After", "2010-01-01", "Sub/B.txt|Sub/c.txt|d.log|e.dat", "Before", "2030-01-01")]
        public void FiltersChooseTheScannedFiles(string property, string op, string value, string expected, string op2 = null, string value2 = null)
        {
            var filters = new List<Filter> { new Filter { PropertyName = property, Operator = op, Value = value } };

            if (op2 != null)
            {
                // A second filter on the same property must hold as well.
                filters.Add(new Filter { PropertyName = property, Operator = op2, Value = value2 });
            }

            var comparer = Scan(new Comparer(), true, filters.ToArray());

            // FileList holds every file that passed the filters, even one alone in its group, as
            // the "e.dat" cases show.
            Assert.Equal(expected, Names(comparer.FileList.Values.SelectMany(x => x)));
        }

        [Fact]
        public void StoppedScanKeepsStatusStopped()
        {
            var comparer = new Comparer();
            // Asks to stop as soon as the work starts, so no file gets compared.
            comparer.DoWork += (sender, e) => comparer.CancelAsync();

            Scan(comparer, true);

            Assert.Equal("Stopped", comparer.Status);
            Assert.Equal(0, comparer.FilesCountScanned);
        }

        [Fact]
        public void UnreadableFilesJoinNoGroup()
        {
            var comparer = new Comparer();
            // The files are found, then deleted before they are compared.
            comparer.DoWork += (sender, e) => Directory.GetFiles(root, "*", SearchOption.AllDirectories).ToList().ForEach(File.Delete);

            Scan(comparer, true);

            Assert.Equal(5, comparer.FilesCountScanned);
            Assert.Equal(0, comparer.DuplicatesFound);
            // All five were counted as scanned, yet a file that cannot be read is left out of
            // FileList rather than kept as a group of one.
            Assert.Empty(comparer.FileList);
        }

        [Fact]
        public void ScanWithoutSubfoldersTakesTheTopFolderOnly()
        {
            var comparer = Scan(new Comparer(), false);

            Assert.Equal("Complete!", comparer.Status);
            // Only a.txt, d.log and e.dat lie directly in the root.
            Assert.Equal("a.txt|d.log|e.dat", Names(comparer.FileList.Values.SelectMany(x => x)));
        }
    }
}
