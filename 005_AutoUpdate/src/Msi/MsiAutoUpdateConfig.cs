/*
 * Update config for MSI packages, adding a product code that is fixed at construction.
 */
using AutoUpdate.Enumerations;

namespace AutoUpdate.Msi
{
   public class MsiAutoUpdateConfig : AutoUpdateConfig
    {
            public MsiAutoUpdateConfig(string uri, string appVersion, string fileName, string productCode, string commandLineParams = "",
                                        string secondaryUri = "", InstallTypeEnum installType = InstallTypeEnum.InstallOrUpdate, string installDir = "")
                                            : base(uri, appVersion, fileName, commandLineParams, secondaryUri, installType, installDir)
            {
                ProductCode = productCode;
            }

            public string ProductCode { get; private set; }
                        
            public override bool IsValid()
            {
                // Only an Update installation needs an identifier, and either ProductCode or
                // Method must be non-empty. For example, Update with both empty fails, while
                // Install with both empty passes this step and then depends only on the base Uri
                // and FileName check.
                var isProductCodeValid=(InstallationType == InstallTypeEnum.Update) ? (!string.IsNullOrEmpty(ProductCode) || !string.IsNullOrEmpty(Method)) : true;

               return isProductCodeValid && base.IsValid();
            }
    }
}
