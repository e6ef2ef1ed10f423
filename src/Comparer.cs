/*
 * Finds duplicate files in two background stages. Start launches a FilesGrabber to list candidate
 * paths, and its completion handler starts this worker. OnDoWork then computes a key per file with
 * Calculate and groups paths that share a key in FileList. The key is the file length, a CRC32 hex
 * string or an MD5 value, chosen by Method. The files list and the counters are only reset or
 * assigned in Start and the grabber handler, so runs begin with Start rather than with
 * RunWorkerAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.ComponentModel;
using System.Windows.Forms;

namespace DuplicateFinder.Engine
{
    public class Comparer : BackgroundWorker
    {
        public enum CheckMethod
        {
            FileSize,
            CRC32,
            MD5,
        }

        /// <summary>
        /// Paths to compare, replaced by the grabber's result just before this worker starts.
        /// </summary>
        private List<string> files;
        /// <summary>
        /// Maps a key to the paths that produced it; a list holding more than one path is a
        /// duplicate group.
        /// </summary>
        private Dictionary<string, List<string>> fileList;
        private FilesGrabber grabber;

        public string Status { get; set; }
        public CheckMethod Method { get; set; }

        public Comparer()
        {
            try
            {
                fileList = new Dictionary<string, List<string>>();

                this.WorkerReportsProgress = true;
                this.WorkerSupportsCancellation = true;
                // MD5 is the key used unless Method is changed before Start.
                Method = CheckMethod.MD5;
            }
            catch
            {
                throw;
            }
        }

        public int FilesCountScanned { get; set; }
        /// <summary>
        /// Counts each file added to an existing group, so three identical files give one group of
        /// three and a count of two.
        /// </summary>
        public int DuplicatesFound { get; set; }
        public int FilesCount { get; set; }
        public Dictionary<string, List<string>> FileList
        {
            get { return fileList; }
            set { fileList = value; }
        }

        protected override void OnDoWork(DoWorkEventArgs e)
        {
            base.OnDoWork(e);

            // A file whose processing throws is skipped by the empty catch below and is not
            // counted as scanned.
            foreach (string file in files)
            {
                try
                {
                    // Checked before each file, so a stop takes effect between files; e.Cancel
                    // keeps OnRunWorkerCompleted from replacing Stopped with Complete!.
                    if (this.CancellationPending)
                    {
                        Status = "Stopped";
                        e.Cancel = true;
                        return;
                    }

                    var key = Calculate(file, Method);

                    // A file that could not be read gives the empty key and joins no group.
                    if (key == string.Empty)
                    {
                        FilesCountScanned++;
                        continue;
                    }

                    if (fileList.ContainsKey(key))
                    {
                        if (Method != CheckMethod.FileSize) // check internal bytes
                        {
                            // For content hashes the new file joins only if the first path of a
                            // group whose key contains this key hashes again to the same value.
                            var firstItemInList = fileList
                                .FirstOrDefault(x => x.Key.Contains(key))
                                .Value;

                            var firstKey = Calculate(firstItemInList[0], Method);

                            if(key == firstKey) // equals
                            {
                                fileList[key].Add(file);
                                DuplicatesFound++;
                            }
                        }
                        else // same size no need to check again internal bytes
                        {
                            // Equal length is enough for this method, so file contents are never
                            // read.
                            fileList[key].Add(file);
                            DuplicatesFound++;
                        }
                    }
                    else
                    {
                        // The first file with a key starts its group and is not counted as a
                        // duplicate.
                        fileList[key] = new List<string> { file };
                    }

                    FilesCountScanned++;
                }
                catch
                {
                }
            }
        }

        protected override void OnRunWorkerCompleted(RunWorkerCompletedEventArgs e)
        {
            if (!e.Cancelled)
            {
                Status = "Complete!";
            }

            base.OnRunWorkerCompleted(e);
        }

        public void Start(string[] folders, bool includeSubDirs, string searchPattern, List<DuplicateFinder.Filters.Filter> filter)
        {
            try
            {
                FilesCount = 0;
                FilesCountScanned = 0;
                DuplicatesFound = 0;
                fileList = new Dictionary<string, List<string>>();

                files = new List<string>();
                grabber = new FilesGrabber();
                grabber.RunWorkerCompleted += new RunWorkerCompletedEventHandler(grabber_RunWorkerCompleted);
                grabber.Pattern = searchPattern;
                grabber.Folders = folders;
                grabber.FilterList = filter;
                grabber.IncludeSubDirs = includeSubDirs;
                grabber.RunWorkerAsync();
            }
            catch
            {
                throw;
            }
        }

        private void grabber_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Status = "Comparing files... Please wait.";

            // With nothing found the worker still runs over the empty list set in Start, so its
            // completion then changes Status from Done. to Complete!.
            if (grabber.Files.Count == 0)
            {
                MessageBox.Show("No files found or the filters did not return any result.");
                Status = "Done.";
                RunWorkerAsync();
                return;
            }

            files = grabber.Files;
            FilesCount = files.Count;
            RunWorkerAsync();            
        }

        /// <summary>
        /// Returns the key for one file under method; any exception, such as a file that cannot be
        /// opened, yields the empty string that OnDoWork treats as unreadable.
        /// </summary>
        private string Calculate(string file, CheckMethod method)
        {
            try
            {
                if(method == CheckMethod.MD5)
                {
                    return MD5.CalcHashCode(file);
                }

                if (method == CheckMethod.CRC32)
                {

                    var CrcUtil = new CRC32();
                    string crcValue = string.Empty;
                    byte[] byteArrayValue = File.ReadAllBytes(file);

                    // Each hash byte becomes two uppercase hex digits, so bytes 0x0A and 0xFF give
                    // "0AFF".
                    foreach (byte CrcByte in CrcUtil.ComputeHash(byteArrayValue))
                    {
                        crcValue += CrcByte.ToString("x2").ToUpper();
                    }

                    byteArrayValue = null;
                    CrcUtil.Dispose();
                    CrcUtil = null;
                    GC.Collect();

                    return crcValue;
                }

                if (method == CheckMethod.FileSize)
                {
                    // The key is the length in bytes as decimal text, so a 1,024-byte file gets
                    // "1024".
                    return new FileInfo(file).Length.ToString();
                }

                return string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
