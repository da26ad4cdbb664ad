/*
 * Presence input registered as "Msi", whose key is the product code string; both constructors pass
 * straight to the base.
 */
using System;

using HealthMonitor.Interfaces;
using HealthMonitor.TestAttributes;

namespace HealthMonitor.TestInputModel
{
    [Type("Msi")]
    public class MsiInstallationTestInput : BasePresenceInput<string>
    {        
        public MsiInstallationTestInput(string productCode) : base(productCode)
        {
        }

        public MsiInstallationTestInput(string name, string productCode) : base(name, productCode)
        {

        }
    }
}
