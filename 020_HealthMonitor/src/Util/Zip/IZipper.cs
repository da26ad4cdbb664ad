/*
 * Archiving contract holding a ZipConfig; its zip and unzip calls report their outcome as a bool.
 */
using HealthMonitor.Enumerations;

namespace HealthMonitor.Util.Zip {
    public interface IZipper
    {
        ZipConfig ZipData { get; }
        bool ZipFiles(string zipFilePath);
        bool UnZipFile(string zipFilePath, string targetDirectory);

    }
}
