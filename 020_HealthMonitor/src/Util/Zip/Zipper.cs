using System;
using System.IO;

namespace HealthMonitor.Util.Zip
{
    /// <summary>
    /// A client interface for zipping files.
    /// </summary>
    public class Zipper : IZipper
    {
        /// <summary>
        /// The adapter to be used.
        /// </summary>
        IZipAdapter zipAdapter;
        
        /// <summary>
        /// Default constructor.
        /// </summary>
        public Zipper()
        {
            // Compression always goes through ZipFileAdapter. Callers fill ZipData before calling
            // ZipFiles, since it starts as a new ZipConfig.
            this.zipAdapter = new ZipFileAdapter();
            this.ZipData = new ZipConfig();
        }

        /// <summary>
        /// The zipping configuration.
        /// </summary>
        public ZipConfig ZipData
        {
            get;
            private set;
        }

        #region IZipper implementation
        /// <summary>
        /// Zip the files specified by Zip Data to the target zip file.
        /// </summary>
        /// <param name="targetZipFilePath">The target zip file.</param>
        /// <returns>True if zipping is success, false otherwise.</returns>
        public bool ZipFiles(string targetZipFilePath)
        {
            // Any exception from the adapter gives false. Otherwise, success is judged only by the
            // target file existing after the call.
            bool result = false;

            try
            {
                // Zip with adapter.
                this.zipAdapter.Compress(targetZipFilePath, this.ZipData);

                // Check for file existence.
                result = File.Exists(targetZipFilePath);
            }
            catch (Exception)
            {
            }

            return result;
        }

        /// <summary>
        /// Unzip the file to the target directory.
        /// </summary>
        /// 
        /// <param name="srcZipFilePath">The source zip file.</param>
        /// <param name="targetDirectory">The target directory.</param>
        /// 
        /// <returns>True if unzipping is success, false otherwise.</returns>
        public bool UnZipFile(string srcZipFilePath, string targetDirectory)
        {
            // True means the call did not throw and the target directory exists afterwards; the
            // extracted contents are not checked.
            bool result = false;

            try
            {
                // Unzip with adapter.
                this.zipAdapter.DeCompress(srcZipFilePath, targetDirectory);

                // Check for directory existence.
                result = Directory.Exists(targetDirectory);
            }
            catch (Exception)
            {
            }

            return result;
        }
        #endregion
    }
}
