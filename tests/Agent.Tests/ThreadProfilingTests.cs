/*
 * Checks how ThreadData folds sampled frames: AddMethod with an already seen assembly, class and
 * method raises that entry's count, and AddJSONObject appends one dictionary with the thread id,
 * CPU time, the entries as stacktrace and the most counted method as currMethod.
 */
using System.Collections;
using System.Collections.Generic;
using DotNetAgent.Util.ThreadProfiling;
using Xunit;

namespace Agent.Tests
{
    public class ThreadProfilingTests
    {
        [Fact]
        public void SampledFramesFoldIntoCountsPerMethodAndTheBusiestIsCurrent()
        {
            ThreadData thread = new ThreadData(12);
            thread.AddMethod(new MethodModel("Shop", "Shop.Orders", "Save"));
            thread.AddMethod(new MethodModel("Shop", "Shop.Orders", "Load"));
            thread.AddMethod(new MethodModel("Shop", "Shop.Orders", "Save"));
            thread.AddMethod(new MethodModel("Shop", "Shop.Stock", "Save"));
            thread.SetCPUTime(40);

            List<object> json = new List<object>();
            thread.AddJSONObject(json);
            Dictionary<string, object> record = (Dictionary<string, object>)json[0];
            List<object> stack = (List<object>)record["stacktrace"];

            Assert.Equal(12, record["threadID"]);
            Assert.Equal(40L, record["cputime"]);
            // Four samples give three entries in first-seen order: the two Shop.Orders Save frames
            // merge, while Shop.Stock Save differs by class.
            Assert.Equal(3, stack.Count);
            Assert.Equal(2L, ((Hashtable)stack[0])["count"]);
            Assert.Equal("Shop.Stock", ((Hashtable)stack[2])["class"]);
            Assert.Equal("Save", ((Hashtable)record["currMethod"])["method"]);

            thread.Clear();
            Assert.Empty(thread.Methods);
        }
    }
}
