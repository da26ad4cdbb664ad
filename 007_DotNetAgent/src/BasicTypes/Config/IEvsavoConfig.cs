/*
 * Three read-only forms of the license key: plain, encrypted and cropped.
 */
namespace DotNetAgent.BasicTypes.Config
{
    public interface IEvsavoConfig
    {
        string LicenseKey { get; }

        string EncryptedLicenseKey { get; }

        string CroppedLicenseKey { get; }
    }
}
