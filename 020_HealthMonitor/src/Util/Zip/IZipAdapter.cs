/*
 * Internal contract for one archive format: Compress writes an archive at outputPath from a
 * ZipConfig, and DeCompress extracts an archive into targetDir.
 */
using HealthMonitor.Enumerations;
using ICSharpCode.SharpZipLib.BZip2;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Tar;
using ICSharpCode.SharpZipLib.Zip;

namespace HealthMonitor.Util.Zip
{
    interface IZipAdapter
    {
        void Compress(string outputPath, ZipConfig zipConfig);
        void DeCompress(string zipFilePath, string targetDir);
    }

}
