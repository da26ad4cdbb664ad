/*
 * Builds and unpacks zip archives with SharpZipLib from a ZipConfig. Compress writes the listed
 * files first, newest first and named by bare file name. It then walks each existing folder depth
 * first, naming entries relative to that folder and checking the stream length against the size
 * cap before every entry. DeCompress extracts only file entries and skips any whose path would
 * resolve outside the target folder. The cap lives in an instance field, which is how Compress
 * hands it to the helper methods.
 */
using System;
using System.Collections.Generic;
using System.IO;

using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;

namespace HealthMonitor.Util.Zip
{
    internal class ZipFileAdapter : IZipAdapter
    {
        /// <summary>
        /// Means no cap until Compress sets a positive MaxArchiveSize.
        /// </summary>
        private long maxFileSize = long.MaxValue;

        public void Compress(string outputPath, ZipConfig zipConfig)
        {
            try
            {
                // maxFileSize caps the size of the archive.
                maxFileSize = (zipConfig != null && zipConfig.MaxArchiveSize > 0) ? zipConfig.MaxArchiveSize : maxFileSize;

                using (var fileStream = File.Create(outputPath))
                {
                    using (var zipStream = new ZipOutputStream(fileStream))
                    {
                        zipStream.SetLevel(zipConfig.Level);
                        zipStream.Password = zipConfig.Password;

                        var sortedFiles = GetSortedFiles(zipConfig.Files);

                        foreach (var file in sortedFiles)
                        {
                            // Loose files are stored under their bare file name, without any
                            // folder part.
                            var entryName = file.Name;
                            CompressFile(file.FullName, zipStream, entryName);
                        }

                        foreach (string folder in zipConfig.Folders)
                        {
                            if (Directory.Exists(folder))
                            {                                
                                // entry names are relative to the folder
                                CompressFolder(folder, zipStream, zipConfig, folder);                                
                            }
                        }

                        // Close writes the archive's central directory; because IsStreamOwner is
                        // set, it also closes the file stream.
                        zipStream.IsStreamOwner = true;
                        zipStream.Close();
                    }
                }
            }
            catch(Exception)
            {
                throw;
            }
        }

        public void DeCompress(string zipFilePath, string targetDir)
        {
            try
            {
                // A missing archive returns without error and creates nothing.
                if (!File.Exists(zipFilePath))
                {
                    return;
                }

                ExtractZipFile(zipFilePath, targetDir);
            }
            catch(Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Recurses depth first: this folder's files newest first, then each subfolder, and stops
        /// at every level once the stream length reaches the cap. rootDir stays fixed through the
        /// recursion, so names stay relative to the top folder.
        /// </summary>
        private void CompressFolder(string path, ZipOutputStream zipStream, ZipConfig zipModel, string rootDir)
        {
            if (zipStream == null || zipStream.Length >= maxFileSize)
            {
                return;
            }
            
            string[] files = Directory.GetFiles(path);

            var sortedFiles = GetSortedFiles(files);
            
            foreach (var file in sortedFiles)
            {                
                var filename = file.FullName;
                // Strips only the leading rootDir, taken as a full path.
                var rootFullPath = Path.GetFullPath(rootDir ?? ".");
                // With rootDir C:\data, C:\data\sub\a.txt becomes \sub\a.txt, which CleanName
                // later turns into sub/a.txt.
                var entryName = filename.StartsWith(rootFullPath, StringComparison.OrdinalIgnoreCase) ? filename.Substring(rootFullPath.Length) : filename; // Removing the absolute path.

                CompressFile(filename, zipStream, entryName);
                // Closing each entry writes out its compressed data, so the length check after it
                // counts that entry.
                zipStream.CloseEntry();
                
                // The cap is checked only between entries, so an entry started just below it is
                // written whole: with a 10 MB cap and 9 MB already written, a 5 MB file's
                // compressed bytes still go in.
                if (zipStream.Length >= maxFileSize)
                {
                    break;
                }
            }

            if (zipStream.Length >= maxFileSize)
            {
                return;
            }

            string[] folders = Directory.GetDirectories(path);            

            foreach (string folder in folders)
            {
                CompressFolder(folder, zipStream, zipModel, rootDir);
            }            
        }

        private void CompressFile(string filePath, ZipOutputStream zipStream, string entryName)
        {
           if (zipStream == null || zipStream.Length >= maxFileSize)
            {
                return;
            }

            var fileInfo = new FileInfo(filePath);

            entryName = ZipEntry.CleanName(entryName); // Removing the drive letter and forward slash.
            var newEntry = new ZipEntry(entryName);

            // Size is fixed from the file before copying, so if the file changes length during the
            // copy, SharpZipLib's size check rejects the entry when it is closed.
            newEntry.DateTime = fileInfo.LastWriteTime;
            newEntry.Size = fileInfo.Length;

            zipStream.PutNextEntry(newEntry); // Compress the entry

            // FileShare.ReadWrite lets the adapter read files that another process still has open
            // for writing.
            using (var fileStream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var buffer = new byte[4096];
                StreamUtils.Copy(fileStream, zipStream, buffer);
            }            
        }


        /// <summary>
        /// Extracts every file entry under outFolder and creates each entry's folders from its
        /// path, since directory entries are skipped.
        /// </summary>
        private void ExtractZipFile(string archiveFilenameIn, string outFolder, string password = null)
        {
            using (var fileStream = File.Open(archiveFilenameIn, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (ZipFile zf = new ZipFile(fileStream))
                {
                    if (!string.IsNullOrEmpty(password))
                    {
                        zf.Password = password;
                    }

                    // The trailing separator makes the prefix test exact: a path in C:\out2 does
                    // not start with C:\out\.
                    var rootPath = Path.GetFullPath(string.IsNullOrEmpty(outFolder) ? "." : outFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

                    foreach (ZipEntry zipEntry in zf)
                    {
                        if (!zipEntry.IsFile)
                        {
                            continue;
                        }

                        String entryFileName = zipEntry.Name;

                        var buffer = new byte[4096];     // 4K is optimum
                        var zipStream = zf.GetInputStream(zipEntry);

                        // An entry named ../x.txt resolves to the target's parent and fails the
                        // check below. A rooted entry name replaces outFolder entirely in
                        // Path.Combine and is caught the same way.
                        var fullZipToPath = Path.Combine(outFolder, entryFileName);

                        // Entries must stay inside the target folder.
                        if (!Path.GetFullPath(fullZipToPath).StartsWith(rootPath, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        // Existing files are overwritten by File.Create below; folders are created
                        // first because the archive's own directory entries were skipped.
                        var directoryName = Path.GetDirectoryName(fullZipToPath);

                        if (directoryName.Length > 0)
                        {
                            Directory.CreateDirectory(directoryName);
                        }

                        // Unzip file in buffered chunks. This is just as fast as unpacking to a buffer the full size
                        // of the file, but does not waste memory.
                        // The "using" will close the stream even if an exception occurs.
                        using (FileStream streamWriter = File.Create(fullZipToPath))
                        {
                            StreamUtils.Copy(zipStream, streamWriter, buffer);
                        }
                    }

                    zf.IsStreamOwner = true;
                    zf.Close();
                }
            }
        }

        /// <summary>
        /// Silently drops paths that are not existing files, such as directories. Returns null only
        /// for a null input.
        /// </summary>
        private static List<FileInfo> GetSortedFiles(IEnumerable<string> files)
        {
            if (files == null)
            {
                return null;
            }

            var sortedFiles = new List<FileInfo>();

            foreach (string file in files)
            {
                if (File.Exists(file))
                {
                    sortedFiles.Add(new FileInfo(file));
                }
            }

            if (sortedFiles.Count > 0)
            {
                // Sorts by newest write time first, so when the cap is reached the oldest files
                // are the ones left out. Equal times may come in any order, because List.Sort is
                // unstable.
                sortedFiles.Sort((p, q) =>
                {
                    var result = 0;

                    if (p != null && q != null)
                    {
                        // Sorting the latest file first.
                        if (p.LastWriteTimeUtc > q.LastWriteTimeUtc)
                        {
                            result = -1;
                        }
                        else if (p.LastWriteTimeUtc < q.LastWriteTimeUtc)
                        {
                            result = 1;
                        }
                    }
                    else if (p == null && q != null)
                    {
                        result = -1;
                    }
                    else if (q == null && p != null)
                    {
                        result = 1;

                    }

                    return result;
                });
            }

            return sortedFiles;
        }
    }
}
