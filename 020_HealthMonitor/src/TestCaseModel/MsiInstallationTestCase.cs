/*
 * Checks through the Windows Installer COM object whether an MSI product is installed, or whether
 * any product is related to a given upgrade code. Without a products behaviour the key is a
 * product code that must be present; with one, CheckExistence and CheckRelatedProducts set the
 * expected outcome and the mode. The output carries the key and, where readable, the installed
 * version.
 */
using HealthMonitor.Exceptions;
using HealthMonitor.Interfaces;
using HealthMonitor.TestAttributes;
using HealthMonitor.TestBehaviourModel;
using HealthMonitor.TestInputModel;
using HealthMonitor.TestOutputModel;
using System;
using System.Text;
using WindowsInstaller;

namespace HealthMonitor.TestCaseModel
{
    [Type("Msi")]
    public class MsiInstallationTestCase : BaseTestCase<MsiInstallationTestInput, MsiInstallationTestOutput>
    {
        #region Constructors
        public MsiInstallationTestCase(string name = null)
            : base(name)
        {
        }
        #endregion

        #region Base Test Case Members
        public override MsiInstallationTestOutput Run(MsiInstallationTestInput input)
        {
            bool result = false;
            //note: by default for a successful validation the product should exist
            bool existence = true;
            bool upgrade = true;
            IException exp = null;
            string version = null;

            try
            {
                var behaviour = this.GetTestBehaviour<MsiProductsBehaviour>();
                existence = behaviour != null ? behaviour.CheckExistence : true;
                // CheckRelatedProducts counts as false when no behaviour is set, so the
                // product-code path is the default.
                upgrade = behaviour != null ? behaviour.CheckRelatedProducts : false;

                Installer installer;

                // A failure to resolve or create the COM object ends in the catch below as a
                // failed result.
                Type type = Type.GetTypeFromProgID("WindowsInstaller.Installer");

                installer = Activator.CreateInstance(type) as Installer;

                if (upgrade)
                {
                    StringList relatedProducts = installer.RelatedProducts[input.Key];
                    // Passes when at least one related product exists; existence is not consulted
                    // in this mode.
                    result = relatedProducts.Count > 0;
                    StringBuilder sbVersion = new StringBuilder();
                    try
                    {
                        for (int i = 0; i < relatedProducts.Count; i++)
                        {
                            // Versions are joined with a trailing space each, e.g. "1.0 2.1 "; a
                            // read error stops the loop but keeps what was gathered and does not
                            // fail the test.
                            version += Convert.ToString(installer.ProductInfo[relatedProducts[i], "VersionString"]);
                            version += " ";
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                else
                {
                    // A key that is not a GUID throws here and fails the test; "B" formats it with
                    // braces.
                    Guid test = new Guid(input.Key);
                    MsiInstallState installState = installer.ProductState[test.ToString("B")];
                    int value = (int)installState;
                    // States above 3 count as installed; with CheckExistence false the result
                    // flips, so a present product fails.
                    if (value > 3)
                    {
                        result = existence;
                        version = Convert.ToString(installer.ProductInfo[test.ToString("B"), "VersionString"]);
                    }
                    else
                    {
                        result = !existence;
                    }
                }
            }
            catch (Exception ex)
            {
                result = false;
                exp = new ExceptionModel(ex);
            }

            return new MsiInstallationTestOutput(input.Name, result, exp, input.Key) { Version = version };
        }
        #endregion
    }
}
