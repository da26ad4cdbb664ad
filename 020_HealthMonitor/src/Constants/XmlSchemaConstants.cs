using System;

namespace HealthMonitor.Constants
{
    /// <summary>
    /// Defines all the constants needed for XML.
    /// </summary>
    public class XmlSchemaConstants
    {
        /// <summary>
        /// The type attribute.
        /// </summary>
        public const string TYPEATTRIBUTE = "Type";
        
        /// <summary>
        /// The name attribute.
        /// </summary>
        public const string NAMEATTRIBUTE = "Name";
        
        /// <summary>
        /// The target platform attribute.
        /// </summary>
        public const string TARGETPLATFORMATTRIBUTE = "TargetPlatform";
        
        /// <summary>
        /// The name of the input to which the attribute belongs.
        /// </summary>
        public const string INPUTATTRIBUTE = "InputName";

        /// <summary>
        /// Pass attribute.
        /// </summary>
        public const string PASSATTRIBUTE = "Pass";
        
        /// <summary>
        /// Fail attribute.
        /// </summary>
        public const string FAILATTRIBUTE = "Fail";
        
        /// <summary>
        /// Executed attribute.
        /// </summary>
        public const string EXECUTEDATTRIBUTE = "Executed";
        
        /// <summary>
        /// Not executed attribute.
        /// </summary>
        public const string NOTEXECUTEDATTRIBUTE = "NotExecuted";
        
        /// <summary>
        /// Failed execution attribute.
        /// </summary>
        public const string FAILEDEXECUTIONATTRIBUTE = "FailedExecution";
       
        /// <summary>
        /// Status attribute.
        /// </summary>
        public const string STATUSATTRIBUTE = "Status";

        /// <summary>
        /// Not run attribute.
        /// </summary>
        public const string NOTRUNATTRIBUTE = "NA";

        /// <summary>
        /// Result element.
        /// </summary>
        public const string RESULTELEMENT = "Result";

        /// <summary>
        /// Error element.
        /// </summary>
        public const string ERRORELEMENT = "Error";

        /// <summary>
        /// Test case group element.
        /// </summary>
        public const string TESTCASEGROUP = "TestCases";

        /// <summary>
        /// Child Test case group element.
        /// </summary>
        public const string CHILDTESTCASEGROUP = "ChildTestCases";
      
        /// <summary>
        /// Test case node element.
        /// </summary>
        public const string TESTCASENODE = "TestCase";

        /// <summary>
        /// Test input node element.
        /// </summary>
        public const string TESTINPUTNODE = "TestCaseInput";

        /// <summary>
        /// Test output node element.
        /// </summary>
        public const string TESTOUTPUTNODE = "TestCaseOutput";

        /// <summary>
        /// Test behaviour node element.
        /// </summary>
        public const string TESTBEHAVIOURREF = "TestCaseBehaviours";

        /// <summary>
        /// Behaviour group node element.
        /// </summary>
        public const string BEHAVIOURGROUP = "Behaviours";
                
        /// <summary>
        /// Behaviour node element.
        /// </summary>
        public const string BEHAVIOURNODE = "Behaviour";
        
        /// <summary>
        /// Behaviour Reference node element.
        /// </summary>
        public const string BEHAVIOURREFNODE = "BehaviourRef";

        /// <summary>
        /// x64 bit value.
        /// </summary>
        public const string X64 = "x64";

        /// <summary>
        /// x86 bit value.
        /// </summary>
        public const string X86 = "x86";

        /// <summary>
        /// Any processor architecture.
        /// </summary>
        public const string ANYCPU = "any";

        /// <summary>
        /// The value of key element.
        /// </summary>
        public const string KEY = "key";

        /// <summary>
        /// The value of value element.
        /// </summary>
        public const string VALUE = "value";

        /// <summary>
        /// The value of parameter element.
        /// </summary>
        public const string PARAMETER = "parameter";

        /// <summary>
        /// The value of data element.
        /// </summary>
        public const string DATA = "Data";
    }
}
