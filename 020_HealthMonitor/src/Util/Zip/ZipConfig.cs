/*
 * Describes what an archive should contain and how to write it: file and folder path lists plus
 * compression level, size cap and password. ZipFileAdapter reads all of these when compressing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace HealthMonitor.Util.Zip
{
    public sealed class ZipConfig
    {
        private List<string> files;
        private List<string> folders;

        /// <summary>
        /// Exposed as IEnumerable over the live lists, so later Add or Remove calls show through
        /// these views.
        /// </summary>
        public IEnumerable<string> Files => files;
        public IEnumerable<string> Folders => folders;

        public int Level { get; set; }

        public long MaxArchiveSize { get; set; }

        public string Password { get; set; }

        public ZipConfig()
        {
            files = new List<string>();
            folders = new List<string>();
        }

        public void AddFiles(params string[] filePaths)
        {
            AddToList(files, filePaths);
        }

        public void AddFolders(params string[] folderPaths)
        {
            AddToList(folders, folderPaths);
        }

        public void RemoveFiles(params string[] filePaths)
        {
            RemoveFromList(files, filePaths);
        }

        public void RemoveFolders(params string[] folderPaths)
        {
            RemoveFromList(folders, folderPaths);
        }

        /// <summary>
        /// A null array is ignored. Paths are appended as given, so duplicates stay and each copy
        /// is archived separately.
        /// </summary>
        private void AddToList<T>(List<T> list, params T[] objects)
        {
            if (list == null || objects == null)
            {
                return;
            }

            if (objects.Length > 0)
            {
                list.AddRange(objects);
            }
        }

        private void RemoveFromList<T>(List<T> list, params T[] objects)
        {
            if (list == null || objects == null)
            {
                return;
            }

            if (objects.Length > 0)
            {
                var objectsList = new List<T>(objects);
                // Removes every occurrence of each given path using exact string equality: files
                // ["a","b","a"] minus "a" leaves ["b"].
                list.RemoveAll(p => objectsList.Contains(p));
            }
        }
    }   
}
