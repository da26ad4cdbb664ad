using HealthMonitor.Exceptions;
using HealthMonitor.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace HealthMonitor.TestCaseModel
{
    /// <summary>
    /// Base for all test cases, where T is the accepted input type and U the output type. Inputs of
    /// any other type are dropped in SetTestInputs and rejected by CanTest.
    /// </summary>
    public abstract class BaseTestCase<T, U> : ITestCase, INamedModel
        where T : ITestCaseInput
        where U : ITestCaseOutput
    {
        #region Fields
        /// <summary>
        /// This is a static counter to distinguish all test cases for numbering purposes
        /// </summary>
        private static int testCaseCount = 0;
        /// <summary>
        /// This is a list to hold all the attributes or test behaviour for a test case
        /// </summary>
        private List<ITestBehaviour> testBehaviours;
        /// <summary>
        /// This holds one or many inputs for a test case
        /// All inputs are the same type of TestCase
        /// </summary>
        private List<T> inputs;
        /// <summary>
        /// This holds one or many outputs for a test case
        /// All outputs are the same type of TestCase
        /// </summary>
        private List<U> outputs;
        /// <summary>
        /// This holds the test success or failure cumulative for all the inputs and outputs
        /// </summary>
        protected bool? status = null;
        /// <summary>
        /// This holds a configertion error when running the test case
        /// </summary>
        protected IException testConfigError;
        /// <summary>
        /// This holds one or many parent test cases
        /// Only if the parent is true then the testcase will run
        /// </summary>
        protected List<ITestCase> parentTestCases;
        /// <summary>
        /// This holds one or many child test cases
        /// These test cases are executed depending on the pass or failure
        /// </summary>
        protected List<ITestCase> childTestCases;
        #endregion
        #region Constructors
        /// <summary>
        /// Each instance takes a number from the shared static counter, even when a name is given,
        /// so default names stay distinct. For example, the third case created gets "TestCase2" if
        /// it has no name.
        /// </summary>
        public BaseTestCase(string name = null)
        {
            this.testBehaviours = new List<ITestBehaviour>();
            this.parentTestCases = new List<ITestCase>();
            this.childTestCases = new List<ITestCase>();
            // The counter is static and is not locked, so it counts every case created in the
            // process.
            this.Name = name ?? String.Format("TestCase{0}", testCaseCount);
            testCaseCount++;
            //need default as "any"
            this.TargetPlatform = "any";
        }
        #endregion
        /// <summary>
        /// Returns the output for one input. Execute stores the value at the same index as the
        /// input.
        /// </summary>
        public abstract U Run(T input);

        #region ITestCase members
        /// <summary>
        /// Gets the test configuration error
        /// </summary>
        public IException TestConfigError
        {
            get { return this.testConfigError; }
        }
        /// <summary>
        /// Gets the test status
        /// </summary>
        public bool? Status
        {
            get { return this.status; }
        }

        public string TargetPlatform { get; set; }

        /// <summary>
        /// Adds one or many test behaviours / attributes to the test
        /// </summary>
        /// <param name="behaviours">An array of behaviours of type ITestBehaviour</param>
        public void SetTestBehaviour(params ITestBehaviour[] behaviours)
        {
            // A null or empty call leaves the behaviours that are already there unchanged.
            if (behaviours != null && behaviours.Length > 0)
            {
                this.testBehaviours.AddRange(behaviours);
            }
        }
        /// <summary>
        /// Gets the one or many test inputs
        /// Checks whether there is an input of the generic test case type and only saves that
        /// </summary>
        /// <param name="inputs">An array of ITestCaseInput</param>
        public void SetTestInputs(params ITestCaseInput[] inputs)
        {
            try
            {
                // A null array keeps the previous inputs. Any non-null array replaces them, even
                // if no element matches T.
                if (inputs != null)
                {
                    //note: inputs from xml are set via reflection and not the constructor
                    //so initialize the inputs here 
                    this.inputs = new List<T>(inputs.Length);
                    foreach (ITestCaseInput item in inputs)
                    {
                        // Inputs of a different type are skipped silently, so the stored count can
                        // be lower than inputs.Length.
                        if (item is T)
                        {
                            this.inputs.Add((T)item);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Checks if the test can be executed for the given input 
        /// Returns true if the input is of same type as the test case implementation 
        /// </summary>
        /// <param name="input">The input for the test case</param>
        /// <returns>true if the input is not null and of the same type as the testcase implementation</returns>
        public virtual bool CanTest(ITestCaseInput input)
        {
            // The "is" test is already false for null, so the null check does not change the
            // result.
            return input is T && input != null;
        }
        /// <summary>
        /// Runs the test case on the given input
        /// </summary>
        /// <param name="input">Input for the test case</param>
        /// <returns>An instance of ITestCaseOutput that indicates whether the tesst was a pass or failure</returns>
        public ITestCaseOutput Test(ITestCaseInput input)
        {
            // When the platform does not match, this returns null and leaves the status untouched.
            if (!this.CanExecute())
                return null;

            if (this.CanTest(input))
            {
                try
                {
                    T singleInput = (T)input;
                    //Calls the overidden test case implementation to execute the current test
                    U output = this.Run(singleInput);

                    // A status already set, for example by an earlier Execute, is not overwritten
                    // here.
                    if (this.status == null)
                    {
                        this.status = output.TestError == null;
                    }
                    return output;
                }
                catch (Exception ex)
                {
                    this.testConfigError = new ExceptionModel(ex);
                    this.status = false;
                }
            }
            else
            {
                // An input that cannot be tested resets the status to "not run".
                this.status = null;
                return null;
            }
            return null;
        }
        /// <summary>
        /// Gets a collection of parent test cases
        /// </summary>
        public List<ITestCase> ParentTestCase
        {
            get
            {
                return this.parentTestCases;
            }
        }
        /// <summary>
        /// Gets a collectio0n of child test cases
        /// </summary>
        public List<ITestCase> ChildTestCases
        {
            get
            {
                return this.childTestCases;
            }
        }
        /// <summary>
        /// Gets the test inputs
        /// </summary>
        public ITestCaseInput[] Inputs
        {
            get
            {
                if (inputs == null)
                    return null;

                // This returns a new array on every call, so changes to it do not reach the stored
                // list.
                return inputs.ConvertAll(p => (ITestCaseInput)p).ToArray();
            }
        }
        /// <summary>
        /// Gets the oututs of the last test run
        /// </summary>
        public ITestCaseOutput[] Outputs
        {
            get
            {
                if (outputs == null)
                    return null;

                return outputs.ConvertAll(p => (ITestCaseOutput)p).ToArray();
            }
        }
        /// <summary>
        /// Executes the test based on the inpits, testbehaviour etc..
        /// Note: No return value
        /// </summary>
        public void Execute()
        {
            try
            {
                //OS - architecture check
                if (!this.CanExecute())
                    return;

                if (this.inputs != null && inputs.Count > 0)
                {
                    // One slot is added per input, so outputs[i] always belongs to inputs[i].
                    // Inputs that cannot be tested keep default(U).
                    this.outputs = new List<U>(this.inputs.Count);

                    for (int i = 0; i < this.inputs.Count; i++)
                    {
                        outputs.Add(default(U));

                        if (this.CanTest(inputs[i]))
                        {
                            outputs[i] = this.Run(inputs[i]);
                        }
                    }
                }
                //set the status
                status = outputs.TrueForAll(p => p != null && p.Status != null);
            }
            catch (Exception ex)
            {
                this.testConfigError = new ExceptionModel(ex);
                this.status = false;
            }
        }

        /// <summary>
        /// Sets one or many parent test cases that are dependent test cases for running each test
        /// </summary>
        /// <param name="parentTestCases">An array of ITestcases</param>
        public void SetDependentTestCase(params ITestCase[] parentTestCases)
        {

            // The new parents replace the old set rather than being added to it.
            this.parentTestCases.Clear();

            this.parentTestCases.AddRange(parentTestCases);
        }

        /// <summary>
        /// Clears, resets the state of the test when it is hot/recyled to all states of the test case cleared
        /// This in preparation for execution of the test case
        /// </summary>
        public void Clear()
        {
            // Parent test cases and TargetPlatform are kept. Everything else is reset so the
            // instance can run again.
            if (this.childTestCases != null)
            {
                this.childTestCases.Clear();
            }
            if (this.inputs != null)
            {
                this.inputs.Clear();
            }
            if (this.outputs != null)
            {
                this.outputs.Clear();
            }

            if (this.testBehaviours != null)
            {
                this.testBehaviours.Clear();
            }

            if (this.status != null)
            {
                this.status = null;
            }

            if (this.testConfigError != null)
            {
                this.testConfigError = null;
            }
        }
        #endregion
        #region INamedModel members
        /// <summary>
        /// Gets or sets the name of the test case
        /// </summary>
        public string Name { get; set; }
        #endregion
        #region Helper Methods
        /// <summary>
        /// Gets the first instance of the given test behaviour type 
        /// </summary>
        /// <typeparam name="B"></typeparam>
        /// <returns></returns>
        protected B GetTestBehaviour<B>() where B : ITestBehaviour
        {
            try
            {
                // Matching is by type, so a derived behaviour or an interface also satisfies B.
                // When several match, the first one added wins.
                var behaviours = this.testBehaviours.FindAll(p => p is B);
                if (behaviours.Count > 0)
                {
                    return (B)behaviours[0];
                }
            }
            catch (Exception)
            {
            }
            return default(B);
        }

        /// <summary>
        /// Compares the pointer size of the running process with TargetPlatform, where 8 bytes
        /// means x64 and 4 means x86. "any" and any unrecognised value allow the run.
        /// </summary>
        protected bool CanExecute()
        {
            bool result = true;
            //check for execution platform
            switch (this.TargetPlatform)
            {
                case "any":
                    break;
                case "x64":
                    result = IntPtr.Size == 8;
                    break;
                case "x86":
                    result = IntPtr.Size == 4;
                    break;
                default:
                    break;
            }
            return result;
        }
        #endregion
    }
    
}
