using System.Collections.Generic;

namespace HealthMonitor.Interfaces {
    public interface ITestCase : INamedModel {
        /// <summary>
        /// Behaviours are looked up by type, so configuration can run without one and fall back to
        /// defaults.
        /// </summary>
        void SetTestBehaviour(params ITestBehaviour[] behaviours);
        void SetTestInputs(params ITestCaseInput[] inputs);
        /// <summary>
        /// Cases given here become parents; ParentTestCase and ChildTestCases describe the
        /// dependency graph.
        /// </summary>
        void SetDependentTestCase(params ITestCase[] parentTestCases);

        /// <summary>
        /// True if passed; false if failed; null if the status is unknown.
        /// </summary>
        /// <value>The status.</value>
        bool? Status { get; }
        void Clear ();
        /// <summary>
        /// Call CanTest before Test to check the input type suits this case.
        /// </summary>
        bool CanTest (ITestCaseInput input);
        ITestCaseOutput Test (ITestCaseInput input);
		void Execute();

        List<ITestCase> ParentTestCase { get; }
        List<ITestCase> ChildTestCases { get; }
        /// <summary>
        /// Input Data.
        /// </summary>
        /// <value>The input.</value>
        ITestCaseInput[] Inputs { get; }
        /// <summary>
        /// Test Result.
        /// </summary>
        /// <value>The output.</value>
        ITestCaseOutput[] Outputs { get; }
        /// <summary>
        /// Set when configuration itself failed, separately from the errors of each output.
        /// </summary>
        IException TestConfigError { get; }
        string TargetPlatform { get; set; }
    }
}
