/*
 * Runs the environment-variable check of EnvironmentSettingsTestCase unchanged and only renames
 * its output to show this case's name and the id given at construction.
 */
using HealthMonitor.Exceptions;
using HealthMonitor.TestAttributes;
using HealthMonitor.TestBehaviourModel;
using HealthMonitor.TestInputModel;
using HealthMonitor.TestOutputModel;
using System;


namespace HealthMonitor.TestCaseModel
{
    [Type("Process")]
    public class ProcessEnvironmentTestCase : EnvironmentSettingsTestCase
    {
        #region Fields

        private string id;
        #endregion

        public string ID
        {
            get { return id; }
            private set { id = value; }
        }
        #region Constructors
        public ProcessEnvironmentTestCase(string name = null, string id = null)
            : base(name)
        {
            this.id = id;
        }

        #endregion
        #region BaseTestCase members
        public override EnvironmentSettingsTestOutput Run(EnvironmentSettingsTestInput input)
        {
            var result = base.Run(input);

            // Example: name "Check" with id "42" gives "Check (42)"; a null id gives "Check ()".
            result.Name = String.Format("{0} ({1})", this.Name, this.id);

            return result;
        }
        #endregion
    }
}
