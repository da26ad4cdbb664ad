using HealthMonitor.Constants;
using HealthMonitor.Containers;
using HealthMonitor.Enumerations;
using HealthMonitor.Interfaces;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;

namespace HealthMonitor.Util
{
    /// <summary>
    /// A utility class that helps to read a XML and create 
    /// test cases and behaviours from that XML.
    /// </summary>
    public class XmlParser
    {
        /// <summary>
        /// The XML document that will be used for request and response.
        /// </summary>
        private static XmlDocument inputXmlDoc;

        /// <summary>
        /// List of test cases.
        /// </summary>
        private List<ITestCase> testCases;

        /// <summary>
        /// The list of created test cases.
        /// </summary>
        public List<ITestCase> TestCases
        {
            get
            {
                return this.testCases;
            }

            private set
            {
                this.testCases = value;
            }
        }

        /// <summary>
        /// Default constructor for the XML parser.
        /// </summary>
        public XmlParser()
        {
            this.testCases = new List<ITestCase>();
            // The document is static, so each new XmlParser replaces it for every instance. All
            // nodes built by Write, CreateTestOutput and CreateAttribute belong to whichever
            // document was set last. Nodes from one document cannot be appended to another, so
            // output from different parsers must not be mixed.
            XmlParser.inputXmlDoc = new XmlDocument();
        }

        /// <summary>
        /// Read the supplied XML file path and resolve it into 
        /// Test case input.
        /// </summary>
        /// 
        /// <param name="filePath">The XML file that has the test cases.</param>
        /// 
        /// <returns>List of test cases read from the XML file.</returns>
        public List<ITestCase> Read(string filePath)
        {
            // Check for the file existence.
            if (!File.Exists(filePath))
            {
                // A missing file yields null rather than an empty list. Null also comes back for a
                // missing behaviour section and for unmatched test case nodes, so callers cannot
                // tell these cases apart.
                return null;
            }

            // Load the specified XML file.
            XmlDocument doc = new XmlDocument();
            // Load throws on malformed XML or an unreadable file, and the exception reaches the
            // caller.
            doc.Load(filePath);

            // Get the root of the node.
            XmlNode root = doc.SelectSingleNode("TestCases");
            // The document element must be named TestCases; otherwise root is null and this call
            // throws. Behaviour definitions are read from TestCases/TestCaseBehaviours/Behaviour.
            var typeGroup = root.SelectSingleNode(
                XmlSchemaConstants.TESTBEHAVIOURREF);

            // If no behaviour reference section exists then return null.
            if (typeGroup == null)
            {
                // Without a TestCaseBehaviours section nothing is returned, even if the file has
                // test cases that use no behaviours.
                return null;
            }

            // Read the test behaviours.
            var behaviours = XmlParser.Read<ITestBehaviour>(
                typeGroup, XmlSchemaConstants.BEHAVIOURNODE,
                BaseContainer<ITestBehaviour>.CreateReflectionInstance);

            // If no behaviours are specified then return null.
            if (behaviours == null)
            {
                return null;
            }

            // Get all the test cases that are there in the Xml.
            var nodes = root.SelectNodes(
                XmlSchemaConstants.TESTCASENODE);

            // Read test cases.
            var testCases = XmlParser.Read<ITestCase>(root,
                XmlSchemaConstants.TESTCASENODE,
                BaseContainer<ITestCase>.CreateReflectionInstance);

            // Check if the number of test case nodes match.
            if (nodes.Count != testCases.Count)
            {
                // Read drops any node whose type the creator cannot build, so its list can be
                // shorter than the node list. Later instances would then pair with the wrong XML
                // node, so a mismatch rejects the whole file. For example, 4 TestCase nodes with
                // one unknown Type give 3 instances and a null result.
                return null;
            }

            // Iterate through all test cases.
            for (int i = 0; i < testCases.Count; i++)
            {
                // Read the XML node and corresponding test case instance.
                XmlNode node = nodes[i];
                // Pairing by index relies on Read keeping document order and on both selections
                // using the same TestCase path.
                ITestCase testCase = testCases[i];

                // The node of Behaviours.
                XmlNode behaviourGroup = node.SelectSingleNode(
                    XmlSchemaConstants.BEHAVIOURGROUP
                    );
                // A test case without a Behaviours element gets an empty reference list and
                // therefore no behaviours.
                XmlNodeList behaviourNodes = behaviourGroup == null ? null : behaviourGroup.SelectNodes(
                    XmlSchemaConstants.BEHAVIOURREFNODE
                    );

                List<string> behaviours1 = new List<string>();
                if (behaviourNodes != null)
                foreach (XmlNode behaviourNode in behaviourNodes)
                {
                    string behaviourName = XmlParser.ReadAttribute(behaviourNode,
                        XmlSchemaConstants.NAMEATTRIBUTE);
                    // A BehaviourRef without a Name adds an empty string, which only matches a
                    // behaviour whose Name is empty.
                    behaviours1.Add(behaviourName);
                }

                // Matching is by exact, case-sensitive name. The result keeps the order of the
                // behaviour definitions, not of the references. Unmatched names are ignored, and
                // every definition sharing a referenced name is attached. Test cases that
                // reference the same name receive the same behaviour instance.
                var eventBehaviours = behaviours.FindAll(p => behaviours1.Contains(p.Name));

                // Set the behaviours for the test case.
                testCase.SetTestBehaviour(eventBehaviours.ToArray());

                // Read the inputs for the test case.
                var inputs = XmlParser.Read<ITestCaseInput>(node,
                    XmlSchemaConstants.TESTINPUTNODE,
                    BaseContainer<ITestCaseInput>.CreateReflectionInstance);

                // Set inputs.
                testCase.SetTestInputs(inputs.ToArray());

                // Read the target platform for the test case.
                string targetPlatform = XmlParser.ReadAttribute(node,
                    XmlSchemaConstants.TARGETPLATFORMATTRIBUTE);

                // If it is valid.
                if (!string.IsNullOrEmpty(targetPlatform))
                {
                    // A missing or empty TargetPlatform means "any". Other values are stored as
                    // written, without checking them against x86 or x64.
                    testCase.TargetPlatform = targetPlatform;
                }

                // Otherwise any platform.
                else
                {
                    testCase.TargetPlatform = XmlSchemaConstants.ANYCPU;
                }
            }

            // Return the test cases.
            return testCases;
        }

        /// <summary>
        /// Reading of the response XML is not supported; always returns null.
        /// </summary>
        /// 
        /// <param name="filePath">The XML file that has the test cases.</param>
        /// 
        /// <returns>Always null.</returns>
        public List<ITestCase> ReadOutput(string filePath)
        {
            return null;
        }

        /// <summary>
        /// Writes the supplied test cases into an XML.
        /// </summary>
        /// 
        /// <param name="testCases">The list of test cases that need to be 
        /// written into an XML.</param>
        /// 
        /// <returns>String representation of the XML node.</returns>
        public string Write(List<ITestCase> testCases)
        {
            // Write the test cases into an XMl node.
            var node = this.Write<ITestCase>(testCases, XmlSchemaConstants.TESTCASEGROUP);

            // Return null if no node as been written.
            if (node == null)
            {
                // Write<T> also returns null for an empty list or when no document exists, so an
                // empty input gives null rather than an empty TestCases element.
                return null;
            }

            // Return string version.
            return node.OuterXml;
        }

        /// <summary>
        /// Reads an XML file that has the parameters for creating instances 
        /// specific type based on definitions provided in XML nodes.
        /// </summary>
        /// 
        /// <typeparam name="T">The type of instances that need to be created.</typeparam>
        /// <param name="node">The node to read from.</param>
        /// 
        /// <param name="xPath">The path within which the search needs to happen.</param>
        /// <param name="instanceCreator">The delegate method that creates the instances.</param>
        /// 
        /// <returns>Collection of instances of type T.</returns>
        public static List<T> Read<T>(XmlNode node, string xPath,
            CreatorDelegate<T> instanceCreator)
            where T : class
        {
            // Create a list that can be returned.
            List<T> instances = new List<T>();

            // Select all the children nodes within the specified node.
            XmlNodeList typeNodes = node.SelectNodes(xPath);

            // Iterate through all the child nodes.
            for (int i = 0; i < typeNodes.Count; i++)
            {
                // Read the node and all its parameters.
                XmlNode typeNode = typeNodes[i];
                // XPath names are case-sensitive, so arguments must be lowercase parameter
                // children of the type node.
                XmlNodeList parameters = typeNode.SelectNodes(
                    XmlSchemaConstants.PARAMETER);

                // Read the type value.
                string type = XmlParser.ReadAttribute(typeNode,
                    XmlSchemaConstants.TYPEATTRIBUTE);

                // Convert the value to a boolean term.
                bool isTestInput = typeof(INamedModel).IsAssignableFrom(typeof(T));

                // Read the name value.
                string nameAttributeValue = XmlParser.ReadAttribute(typeNode,
                    XmlSchemaConstants.NAMEATTRIBUTE);

                List<object> values =
                    new List<object>(parameters.Count);

                // For types implementing INamedModel, the Name attribute becomes the first
                // constructor argument, ahead of all parameters, and goes through the same
                // conversion below. A missing Name adds an empty string.
                if (isTestInput)
                {
                    values.Add(nameAttributeValue);
                }
                // Without parameter children, the type node's own value attribute or single text
                // child is the only argument, and an empty value adds none. For example, a named
                // input <TestCaseInput Type="X" Name="n1">abc</TestCaseInput> gives ["n1", "abc"].
                if (parameters.Count > 0)
                {
                    // Read all the parameters of the children node.
                    for (int j = 0; j < parameters.Count; j++)
                    {
                        // A parameter with neither a value attribute nor a single text child
                        // yields null. Convert.ToString turns that into an empty string, no parse
                        // succeeds, and null is passed as the argument.
                        string value = XmlParser.ReadValue(parameters[j]);
                        values.Add(value);
                    }
                }
                else
                {
                    string value = XmlParser.ReadValue(typeNode);

                    if (!string.IsNullOrEmpty(value))
                    {
                        values.Add(value);
                    }
                }

                // Process parameter values to convert into 
                // appropriate type if it is number or boolean.
                for (int j = 0; j < values.Count; j++)
                {
                    // Use its conversion capabilities to convert
                    // it appropriate type.
                    string value = Convert.ToString(values[j]);

                    bool boolValue = false;
                    int intValue = 0;
                    double doubleValue = 0;

                    // Order matters: bool is tried first, then int, then double. So "True" becomes
                    // a bool, "5" an int, "5.5" a double, and "3000000000" a double because it
                    // overflows int. An argument that looks like a number or boolean, including
                    // the prepended name, never reaches the constructor as a string.
                    // double.TryParse uses the current culture, so the decimal separator depends
                    // on the machine.
                    if (bool.TryParse(value, out boolValue))
                    {
                        values[j] = boolValue;
                    }
                    else if (int.TryParse(value, out intValue))
                    {
                        values[j] = intValue;
                    }
                    else if (double.TryParse(value, out doubleValue))
                    {
                        values[j] = doubleValue;
                    }
                }

                // Create instances based on the type and the list of parameters.
                T instance = instanceCreator(type, values.ToArray());

                // If it is a valid instance (not default null)
                // then it can be added to the list.
                if (instance != null)
                {
                    // A null from the creator is skipped silently; Read(string) relies on the
                    // resulting count mismatch to detect it.
                    instances.Add(instance);
                }
            }

            return instances;
        }

        /// <summary>
        /// Creates an XMl node that contains the test case information.
        /// </summary>
        /// 
        /// <typeparam name="T">The type of test case.</typeparam>
        /// 
        /// <param name="values">The list of test cases.</param>
        /// <param name="parentNode">The name of the parent node.</param>
        /// 
        /// <returns>The XML node containing the list of test cases.</returns>
        private XmlNode Write<T>(List<T> values, string parentNode = "TestCases")
            where T : ITestCase
        {
            // If the supplied values are null then it is impossible 
            // to write the test cases.
            if (values == null || XmlParser.inputXmlDoc == null)
            {
                // A null list or missing document gives no node, so a nested call with null
                // ChildTestCases writes no group.
                return null;
            }

            if (values.Count < 1)
            {
                // An empty list also gives no node, so a case with zero children falls back to
                // writing its own outputs.
                return null;
            }

            // Create a new element.
            XmlNode testCaseNodes = XmlParser.inputXmlDoc.CreateElement(
                parentNode);

            // These counts are used to store overall details
            // at the top of the XML.
            int executedCount = 0;
            // Executed counts only cases whose Status is true. False goes to FailedExecution and
            // null to NotExecuted, so the three totals always add up to values.Count.
            int notRunCount = 0;
            int failedRunCount = 0;

            // Iterate through the supplied test cases and 
            // write them into XML nodes.
            for (int i = 0; i < values.Count; i++)
            {
                // Create an element for each test case.
                XmlElement testCaseNode = XmlParser.inputXmlDoc.CreateElement(
                    XmlSchemaConstants.TESTCASENODE);
                var testCase = values[i];

                // Create a name node.
                XmlAttribute nameNode = XmlParser.CreateAttribute(
                    XmlSchemaConstants.NAMEATTRIBUTE, testCase.Name);

                // Update the node.
                if (nameNode != null)
                {
                    testCaseNode.Attributes.Append(nameNode);
                }

                // IF the status is not valid.
                if (testCase.Status == null)
                {
                    // Create status node with NA.
                    XmlAttribute statusNode = XmlParser.CreateAttribute(
                        XmlSchemaConstants.STATUSATTRIBUTE,
                        XmlSchemaConstants.NOTRUNATTRIBUTE);

                    // Update teh node.
                    if (statusNode != null)
                    {
                        // A case with null Status gets only Name and Status="NA". No Pass, Fail or
                        // NA counts, child cases or outputs are written for it.
                        testCaseNode.Attributes.Append(statusNode);
                    }

                    // Update the counter.
                    notRunCount++;
                }

                // IF the status is valid.
                else
                {
                    // Count for pass, fail and not run.
                    int passCount = 0;
                    int failCount = 0;
                    int naCount = 0;

                    // If the status is false, then update the failure count.
                    if (testCase.Status == false)
                    {
                        failedRunCount++;
                    }

                    // Count the number of test cases successfully 
                    // executed.
                    else
                    {
                        executedCount++;
                    }

                    // Write the child test cases into a group node.
                    var testCaseGroup = this.Write<ITestCase>(testCase.ChildTestCases,
                        XmlSchemaConstants.CHILDTESTCASEGROUP);

                    // If it is valid then add to the test case node.
                    if (testCaseGroup != null)
                    {
                        // Child counts are read back from the attributes just written on each
                        // child node, so they already include grandchildren. A child with null
                        // Status has no count attributes; ReadAttribute returns an empty string,
                        // TryParse fails, and it adds 0. For example, children with Pass=2, Fail=1
                        // and with Pass=1, NA=1 give Pass=3, Fail=1, NA=1.
                        testCaseNode.AppendChild(testCaseGroup);

                        // Select all the child test case nodes.
                        XmlNodeList childNodes =
                            testCaseGroup.SelectNodes(
                            XmlSchemaConstants.TESTCASENODE);

                        // Iterate through the child test 
                        // case nodes.
                        for (int p = 0; p < childNodes.Count; p++)
                        {
                            // Count for internal pass, fail, NA.
                            int internalPassCount = 0;
                            int internalFailCount = 0;
                            // NOTRUNATTRIBUTE serves both as the attribute name NA and as the
                            // Status value NA.
                            int internalNACount = 0;

                            // Read the pass count of the 
                            // child node and add to the total.
                            string childPassCount =
                                XmlParser.ReadAttribute(
                                    childNodes[p],
                                    XmlSchemaConstants.PASSATTRIBUTE);

                            // Update the count.
                            if (childPassCount != null 
                                && int.TryParse(childPassCount, 
                                out internalPassCount))
                            {
                                passCount += internalPassCount;
                            }

                            // Read the fail count of the 
                            // child node and add to the total.
                            string childFailCount =
                                XmlParser.ReadAttribute(
                                    childNodes[p],
                                    XmlSchemaConstants.FAILATTRIBUTE);

                            // Update the count.
                            if (childFailCount != null
                                && int.TryParse(childFailCount,
                                out internalFailCount))
                            {
                                failCount += internalFailCount;
                            }

                            // Read the not run count of the 
                            // child node and add to the total.
                            string childNACount =
                                XmlParser.ReadAttribute(
                                    childNodes[p],
                                    XmlSchemaConstants.NOTRUNATTRIBUTE);

                            // Update the count.
                            if (childNACount != null
                                && int.TryParse(childNACount,
                                out internalNACount))
                            {
                                naCount += internalNACount;
                            }
                        }
                    }
                    // If no child test cases are associated with the 
                    // test case.
                    else
                    {
                        // Get all the inputs and outupts.
                        var inputs = testCase.Inputs;
                        // When a case has children, its own inputs and outputs are not written.
                        // Outputs pair with inputs by index and are written only when both arrays
                        // exist with equal length; otherwise none are written and all three counts
                        // stay 0.
                        var outputs = testCase.Outputs;

                        // Check if the inputs and outputs counts match.
                        if (inputs != null && outputs != null
                            && inputs.Length == outputs.Length)
                        {
                            // Iterate through all the inputs and 
                            // create test output.
                            for (int j = 0; j < outputs.Length; j++)
                            {
                                var testInput = inputs[j];
                                var testOutput = outputs[j];

                                // Read test output.
                                XmlElement testNode = XmlParser.CreateTestOutput(
                                    testInput, testOutput);

                                // Update the node.
                                if (testNode != null)
                                {
                                    // If CreateTestOutput failed, the pair is neither appended nor
                                    // counted. A null input, null output or null output Status
                                    // counts as NA.
                                    if (testOutput == null
                                        || testInput == null
                                        || testOutput.Status == null)
                                    {
                                        naCount++;
                                    }
                                    else if (testOutput.Status == true)
                                    {
                                        passCount++;
                                    }
                                    else
                                    {
                                        failCount++;
                                    }

                                    // Add to the parent test case node.
                                    testCaseNode.AppendChild(testNode);
                                }
                            }
                        }
                    }

                    // Create a pass attribute.
                    XmlAttribute passAttribute = XmlParser.CreateAttribute(
                        XmlSchemaConstants.PASSATTRIBUTE, passCount.ToString());

                    // Create a fail attribute.
                    XmlAttribute failAttribute = XmlParser.CreateAttribute(
                        XmlSchemaConstants.FAILATTRIBUTE, failCount.ToString());

                    // Create a not run attribute.
                    XmlAttribute notRun = XmlParser.CreateAttribute(
                        XmlSchemaConstants.NOTRUNATTRIBUTE, naCount.ToString());

                    // Update the node.
                    if (passAttribute != null)
                    {
                        // Counts are written even when 0, because "0" is a non-empty value that
                        // CreateAttribute accepts. The child aggregation in a parent group reads
                        // them back.
                        testCaseNode.Attributes.Append(passAttribute);
                    }
                    if (failAttribute != null)
                    {
                        testCaseNode.Attributes.Append(failAttribute);
                    }
                    if (notRun != null)
                    {
                        testCaseNode.Attributes.Append(notRun);
                    }
                }

                // Add the node to the parent test case group.
                testCaseNodes.AppendChild(testCaseNode);
            }

            // Create overall attributes.
            XmlAttribute totalCount = XmlParser.CreateAttribute(
                XmlSchemaConstants.EXECUTEDATTRIBUTE, executedCount.ToString());
            // Totals go on the group node itself, so nested ChildTestCases groups carry their own
            // Executed, FailedExecution and NotExecuted values.
            XmlAttribute failedCount = XmlParser.CreateAttribute(
                XmlSchemaConstants.FAILEDEXECUTIONATTRIBUTE, failedRunCount.ToString());
            XmlAttribute notCount = XmlParser.CreateAttribute(
                XmlSchemaConstants.NOTEXECUTEDATTRIBUTE, notRunCount.ToString());

            // Update the node.
            if (totalCount != null)
            {
                testCaseNodes.Attributes.Append(totalCount);
            }
            if (failedCount != null)
            {
                testCaseNodes.Attributes.Append(failedCount);
            }
            if (notCount != null)
            {
                testCaseNodes.Attributes.Append(notCount);
            }

            // Return the parent node.
            return testCaseNodes;
        }

        /// <summary>
        /// Returns the XML node of the test output.
        /// </summary>
        /// 
        /// <param name="testInput">The test case for which the output
        /// has to be created.</param>
        /// 
        /// <param name="testOutput">The test output that has to be 
        /// converted to XML format.</param>
        /// 
        /// <returns>Returns the XMl element that has the test output.</returns>
        private static XmlElement CreateTestOutput(ITestCaseInput testInput,
            ITestCaseOutput testOutput)
        {
            // Any exception while building the element returns null, and Write then skips the pair
            // without counting it.
            try
            {
                // Create outter most node.
                XmlElement testOutputNode = XmlParser.inputXmlDoc.CreateElement(
                    XmlSchemaConstants.TESTOUTPUTNODE);

                // If the test input and test output are null.
                if (testOutput == null || testInput == null)
                {
                    // Create status node with NA.
                    XmlAttribute notRunNode = XmlParser.CreateAttribute(
                        XmlSchemaConstants.STATUSATTRIBUTE,
                        XmlSchemaConstants.NOTRUNATTRIBUTE);

                    // Add to the status attribute.
                    if (notRunNode != null)
                    {
                        // If either side is null, the element gets only Status="NA", with no Type,
                        // Name, Data or Result.
                        testOutputNode.Attributes.Append(notRunNode);
                    }
                }

                // If the test input and test output are not null
                else
                {
                    // Get the custom attributes of the data nodes.
                    var typingAttributes = testOutput.GetType().GetCustomAttributes(
                        typeof(HealthMonitor.TestAttributes.TypeAttribute), true);

                    // Iterate through the attributes and create new attribute.
                    foreach (HealthMonitor.TestAttributes.TypeAttribute typeAttribute
                        in typingAttributes)
                    {
                        // Only the first TypeAttribute returned is used, and GetCustomAttributes
                        // does not guarantee an order when there are several. An empty
                        // PositionalString makes CreateAttribute return null, so no Type is
                        // written.
                        if (typeAttribute != null)
                        {
                            // Create a type attribute that has the type name.
                            XmlAttribute typeNode = XmlParser.CreateAttribute(
                                XmlSchemaConstants.TYPEATTRIBUTE, typeAttribute.PositionalString);

                            // If the node is invalid, then exit.
                            if (typeNode == null)
                            {
                                break;
                            }

                            // Add the node to the test output node.
                            testOutputNode.Attributes.Append(typeNode);
                            break;
                        }
                    }

                    // Create a name attribute.
                    XmlAttribute nameNode = XmlParser.CreateAttribute(
                        XmlSchemaConstants.NAMEATTRIBUTE, testOutput.Name);

                    // Update the node.
                    if (nameNode != null)
                    {
                        // An empty Name writes no Name attribute and also no Data element below,
                        // even if GetData has a value.
                        testOutputNode.Attributes.Append(nameNode);
                    }

                    // If the name is valid.
                    if (!string.IsNullOrEmpty(testOutput.Name))
                    {
                        // Create a data node.
                        XmlElement dataNode = XmlParser.inputXmlDoc.CreateElement(
                            XmlSchemaConstants.DATA);

                        // The data value.
                        XmlText dataValue = XmlParser.inputXmlDoc.CreateTextNode(
                            testOutput.GetData());

                        // Create the nodes.
                        dataNode.AppendChild(dataValue);
                        testOutputNode.AppendChild(dataNode);
                    }

                    // Create a message output for the test result.
                    string messageOutput = "";

                    // If the status is valid.
                    if (testOutput.Status != null)
                    {
                        // Get the result of the test output.
                        string result = testOutput.GetResult();

                        // See if the result is valid.
                        if (!string.IsNullOrEmpty(result))
                        {
                            // Create a result node and value.
                            XmlElement resultNode = XmlParser.inputXmlDoc.CreateElement(
                                XmlSchemaConstants.RESULTELEMENT);
                            XmlText resultValue =
                                XmlParser.inputXmlDoc.CreateTextNode(result);

                            // Create the nodes.
                            resultNode.AppendChild(resultValue);
                            // A Result element appears only when Status is set and GetResult is
                            // non-empty. An EventViewerTestOutput with no records therefore has
                            // none.
                            testOutputNode.AppendChild(resultNode);
                        }

                        // Add the status to the message output.
                        messageOutput = testOutput.Status.ToString();
                    }

                    // Update has NA if status is not valid.
                    else
                    {
                        // A null Status is written as Status="NA"; otherwise bool formatting gives
                        // "True" or "False".
                        messageOutput = XmlSchemaConstants.NOTRUNATTRIBUTE;
                    }

                    // Create a status attribute.
                    XmlAttribute statusAttribute = XmlParser.CreateAttribute(
                        XmlSchemaConstants.STATUSATTRIBUTE,
                        messageOutput);

                    // Update the node.
                    if (statusAttribute != null)
                    {
                        testOutputNode.Attributes.Append(statusAttribute);
                    }

                    // If we have error.
                    if (testOutput.TestError != null)
                    {
                        // Create an error node and node value.
                        XmlElement errorNode = XmlParser.inputXmlDoc.CreateElement(
                            XmlSchemaConstants.ERRORELEMENT);
                        // The Error element is added whenever TestError is set, independent of
                        // Status.
                        XmlText errorNodeValue = XmlParser.inputXmlDoc.CreateTextNode(
                            testOutput.TestError.Message);

                        // Create the nodes.
                        errorNode.AppendChild(errorNodeValue);
                        testOutputNode.AppendChild(errorNode);
                    }
                }

                // Return the xml node.
                return testOutputNode;
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// Creates an XMl attribute for the supplied node.
        /// </summary>
        /// 
        /// <param name="name">The name of the attribute.</param>
        /// <param name="value">The value of the attribute.</param>
        /// 
        /// <returns>The XML attribute.</returns>
        public static XmlAttribute CreateAttribute(string name, string value)
        {
            // Return null if the supplied values are not valie.
            if (XmlParser.inputXmlDoc == null || 
                string.IsNullOrEmpty(name)
                || string.IsNullOrEmpty(value))
            {
                // An empty value returns null rather than an empty attribute, and callers treat
                // null as "skip". For example, an empty test case name leaves the Name attribute
                // off.
                return null;
            }

            // Create an XML attribute.
            XmlAttribute att = XmlParser.inputXmlDoc.CreateAttribute(name);
            att.Value = value;

            // Return the attribute.
            return att;
        }

        /// <summary>
        /// Returns the value of the node.
        /// </summary>
        /// 
        /// <param name="node">The xml node.</param>
        /// 
        /// <returns>The value of the xml node.</returns>
        public static string ReadValue(XmlNode node)
        {
            // Read the value attribute.
            string value = XmlParser.ReadAttribute(node,
                XmlSchemaConstants.VALUE.ToLower());

            // If no value found then look for value in inner text.
            if (string.IsNullOrEmpty(value) && node != null)
            {
                // If the node is text node.
                if (node is XmlText)
                {
                    value = node.Value;
                }

                // Consider that the supplied node is parameter node.
                else if (node.ChildNodes.Count == 1 &&
                    node.FirstChild is XmlText)
                {
                    // Take the first node's value.
                    value = node.FirstChild.Value;
                }

                // Not found.
                else
                {
                    // Without a value attribute, only a single text child counts. Mixed content,
                    // several children or a CDATA section (XmlCDataSection is not XmlText) give
                    // null.
                    value = null;
                }
            }

            // Returns the value.
            return value;
        }

        /// <summary>
        /// Returns the value of the attribute of the node.
        /// </summary>
        /// 
        /// <param name="node">The xml node.</param>
        /// <param name="attribute">The name of the attribute.</param>
        /// 
        /// <returns>The attribute value, empty if not found, null if the input is not valid.</returns>
        public static string ReadAttribute(XmlNode node, string attribute)
        {
            // Return null if the supplied input is not valid.
            if (node == null || string.IsNullOrEmpty(attribute))
            {
                return null;
            }

            // Get the attribute.
            XmlAttribute att = node.Attributes[attribute];

            // Return empty if the attribute is not valid.
            if (att == null || string.IsNullOrEmpty(att.Value))
            {
                // Missing and empty attributes both return an empty string, never null. Callers
                // such as Write check for null and then let int.TryParse reject the empty string,
                // so a missing count reads as 0.
                return string.Empty;
            }

            // Return the value.
            return att.Value;
        }

        /// <summary>
        /// Delegate to create type specific instances.
        /// </summary>
        /// 
        /// <typeparam name="U">The type of instances that is need to 
        /// be created.</typeparam>
        /// 
        /// <param name="type">The type of instance.</param>
        /// <param name="parameters">The ctor parameters.</param>
        /// 
        /// <returns>New instacne of type U.</returns>
        public delegate U CreatorDelegate<U>(string type, params object[] parameters);
    }

}
