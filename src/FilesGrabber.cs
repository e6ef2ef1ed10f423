/*
 * Builds the candidate file list for duplicate checking by walking each folder in Folders on a
 * background thread, depth first. It keeps the paths that match the search pattern and pass the
 * user's filters. GetFiles recurses through directories, and Allow combines the filters in
 * FilterList by the property each names, calling one Check method per filter. Folders, Pattern,
 * FilterList and IncludeSubDirs are set before RunWorkerAsync, and results collect in Files, which
 * a caller reads once the worker completes.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Collections.Generic;
using DuplicateFinder.Filters;

namespace DuplicateFinder.Engine
{
    /// <summary>
    /// Background worker that walks every folder in Folders, recursively unless IncludeSubDirs is
    /// false. It collects paths that match Pattern and pass Allow into Files.
    /// </summary>
    public class FilesGrabber : BackgroundWorker
    {
        public string[] Folders { get; set; }
        public string Pattern { get; set; }
        public List<Filter> FilterList { get; set; }
        public bool IncludeSubDirs { get; set; }
        /// <summary>
        /// Filled during a run and never cleared, so a second run on the same instance appends to
        /// the earlier results.
        /// </summary>
        public List<string> Files;

        public FilesGrabber()
        {
            Files = new List<string>();
            // Subfolders are walked unless the caller turns this off.
            IncludeSubDirs = true;
        }
       
        protected override void OnDoWork(DoWorkEventArgs e)
        {
            base.OnDoWork(e);           
            // Results of each folder are simply appended, so a folder listed twice, or inside
            // another listed folder while subfolders are included, yields its files twice.
            foreach (var folder in Folders)
            {
                GetFiles(folder, Pattern);
            }
        }

        protected override void OnRunWorkerCompleted(RunWorkerCompletedEventArgs e)
        {
            base.OnRunWorkerCompleted(e);
        }

        /// <summary>
        /// Lists one directory, then recurses into its subdirectories, so a folder's own files come
        /// before those of its children. A path that does not exist adds nothing, and an exception
        /// outside the per-file loop drops the rest of that folder and its subtree.
        /// </summary>
        private void GetFiles(string filePath, string pattern)
        {
            try
            {
                string[] filesDirs = null;
                var di = new DirectoryInfo(filePath);

                if (di.Exists)
                {
                    try
                    {
                        // When subfolders are excluded, the empty array keeps the recursion loop
                        // below from running.
                        filesDirs = IncludeSubDirs ? Directory.GetDirectories(filePath) : new string[0];
                    }
                    catch (UnauthorizedAccessException)
                    {
                        // A folder whose subfolders cannot be listed is skipped whole, its own
                        // files included, since this return comes before Directory.GetFiles.
                        return;
                    }

                    // The pattern is matched in this directory only; deeper levels are reached
                    // through the recursion.
                    var files = Directory.GetFiles(filePath, pattern);

                    foreach (var file in files)
                    {
                        try
                        {
                            // A filter that throws for one file, for example a value Convert
                            // cannot parse, rejects only that file.
                            if (Allow(file))
                            {
                                Files.Add(file);
                            }
                        }
                        catch
                        {
                        }
                    }

                    foreach (var dir in filesDirs)
                    {
                        GetFiles(dir, pattern);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns true when the file passes the filters; an empty FilterList accepts every file
        /// without reading its metadata.
        /// </summary>
        private bool Allow(string fileName)
        {
            if (FilterList.Count == 0)
            {
                return true;
            }

            var fileInfo = new FileInfo(fileName);
            // Path and extension comparisons see the lowercased name and filter value.
            fileName = fileName.ToLower();
            // Every criterion starts accepted. For size and dates every filter on the same property
            // must pass.
            bool fileSizeOK = true, fileExtOK = true, filePathOK = true, lastModifiedOK = true, lastCreatedOK = true;
            bool hasExtCheck = false, hasPathCheck = false;

            if (fileInfo != null)
            {
                foreach (var filter in FilterList)
                {
                    if (filter.PropertyName == "FileSize")
                    {
                        fileSizeOK &= CheckFileSize(filter, fileInfo);
                    }
                    else if (filter.PropertyName == "FileExtension")
                    {
                        // Once a "Contains" or "Equal" filter passes, or a "Does not contain"
                        // filter fails, the rest are skipped.
                        if (hasExtCheck) continue;                        
                        // A failing Contains or Equal filter leaves hasExtCheck false, so a later
                        // one can still pass and they act as alternatives. With Contains png then
                        // Contains jpg, photo.jpg fails the first and is accepted by the second;
                        // when none pass, the last result stands.
                        fileExtOK = CheckFileExtension(filter, fileInfo, fileName);
                        if (filter.Operator == "Contains" || filter.Operator == "Equal")
                        {
                            hasExtCheck = fileExtOK;
                        }
                        else if (!fileExtOK && filter.Operator == "Does not contain")
                        {
                            fileExtOK = false;
                            hasExtCheck = true;
                        }
                    }
                    else if (filter.PropertyName == "FilePath")
                    {
                        // Path filters follow the same rule.
                        if (hasPathCheck) continue;
                        filePathOK = CheckFilePath(filter, fileInfo, fileName);
                        if (filter.Operator == "Contains" || filter.Operator == "Equal")
                        {
                            hasPathCheck = filePathOK;
                        }
                        else if (!filePathOK && filter.Operator == "Does not contain")
                        {
                            filePathOK = false;
                            hasPathCheck = true;
                        }
                    }
                    else if (filter.PropertyName == "LastModified")
                    {
                        // Since every date filter on a property must pass, a Before and an After
                        // together form a range.
                        lastModifiedOK &= CheckLastModified(filter, fileInfo, fileName);
                    }
                    else if (filter.PropertyName == "Created")
                    {
                        lastCreatedOK &= CheckFileCreated(filter, fileInfo, fileName);
                    }
                }
            }

            // A file is kept only when each property group allows it.
            if (fileSizeOK && fileExtOK && filePathOK && lastModifiedOK && lastCreatedOK)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Length is compared in bytes against the value read as Int32, and &gt; and &lt; are
        /// strict. With &gt; and 1000, a 1000-byte file is rejected and a 1001-byte file kept. An
        /// unknown operator passes, and a value outside Int32 range throws, which rejects the file
        /// in GetFiles.
        /// </summary>
        private bool CheckFileSize(Filter f, FileInfo fileInfo)
        {
            if (f.Operator == ">")
            {
                if (fileInfo.Length <= Convert.ToInt32(f.Value))
                {
                    return false;
                }
            }
            else if (f.Operator == "=")
            {
                if (fileInfo.Length != Convert.ToInt32(f.Value))
                {
                    return false;
                }
            }
            else if (f.Operator == "<")
            {
                if (fileInfo.Length >= Convert.ToInt32(f.Value))
                {
                    return false;
                }
            }

            return true;
        }

        private bool CheckFileExtension(Filter f, FileInfo fileInfo, string fileName)
        {
            // The extension loses its dot, so photo.JPG gives jpg, which Contains jp matches and
            // Equal jpg matches.
            string ext = System.IO.Path.GetExtension(fileName)
                .Replace(".", string.Empty)
                .ToLower();

            if (f.Operator == "Contains")
            {
                if (!ext.Contains(f.Value.ToLower()))
                {
                    return false;
                }
            }
            else if (f.Operator == "Does not contain")
            {
                if (ext.Contains(f.Value.ToLower()))
                {
                    return false;
                }
            }
            else if (f.Operator == "Equal")
            {
                if (ext != f.Value.ToLower())
                {
                    return false;
                }
            }

            return true;
        }

        private bool CheckFilePath(Filter f, FileInfo fileInfo, string fileName)
        {
            // Contains tests the whole lowercased path, so a value of Temp matches any file under
            // a folder named temp and also a file named attempt.txt.
            if (f.Operator == "Contains")
            {
                if (!fileName.Contains(f.Value.ToLower()))
                {
                    return false;
                }
            }
            else if (f.Operator == "Does not contain")
            {
                if (fileName.Contains(f.Value.ToLower()))
                {
                    return false;
                }
            }
            else if (f.Operator == "Equal")
            {
                // "Equal" compares the whole lowercased full path with the lowercased value.
                if (fileName != f.Value.ToLower())
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Before and After are strict. Equal needs the exact timestamp, so a date-only value,
        /// parsed as midnight, matches only files written at that exact moment. Unknown operators
        /// pass.
        /// </summary>
        private bool CheckLastModified(Filter f, FileInfo fileInfo, string fileName)
        {
            if (f.Operator == "Before")
            {
                if (fileInfo.LastWriteTime >= Convert.ToDateTime(f.Value))
                {
                    return false;
                }
            }
            else if (f.Operator == "Equal")
            {
                if (fileInfo.LastWriteTime != Convert.ToDateTime(f.Value))
                {
                    return false;
                }
            }
            else if (f.Operator == "After")
            {
                if (fileInfo.LastWriteTime <= Convert.ToDateTime(f.Value))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Same rules as CheckLastModified, applied to the creation time.
        /// </summary>
        private bool CheckFileCreated(Filter f, FileInfo fileInfo, string fileName)
        {
            if (f.Operator == "Before")
            {
                if (fileInfo.CreationTime >= Convert.ToDateTime(f.Value))
                {
                    return false;
                }
            }
            else if (f.Operator == "Equal")
            {
                if (fileInfo.CreationTime != Convert.ToDateTime(f.Value))
                {
                    return false;
                }
            }
            else if (f.Operator == "After")
            {
                if (fileInfo.CreationTime <= Convert.ToDateTime(f.Value))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
