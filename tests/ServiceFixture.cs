using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

// The tests share the program's singletons and named handles: they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ServiceHost.Tests
{
    /// <summary>
    /// The service as the service host runs it: started through OnStart, stopped through OnStop.
    /// </summary>
    public class ServiceFixture
    {
        public readonly GLProtector.GLProtector Service = new GLProtector.GLProtector();

        public ServiceFixture()
        {
            Call("OnStart", new object[] { new string[0] });
        }

        public void Call(string name, params object[] args)
        {
            typeof(GLProtector.GLProtector).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Service, args);
        }
    }

    /// <summary>
    /// Runs a class's tests in the order they are declared, so the one that stops the service runs last.
    /// </summary>
    public class DeclarationOrder : ITestCaseOrderer
    {
        public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase
        {
            return testCases.OrderBy(t => t.TestMethod.Method.ToRuntimeMethod().MetadataToken);
        }
    }
}
