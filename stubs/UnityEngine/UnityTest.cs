// Stand-in for the Unity engine: [UnityTest] runs an IEnumerator test under NUnit, one engine frame per yield.
using System;
using System.Collections;
using System.Collections.Generic;
using NUnit.Framework;
using NUnit.Framework.Interfaces;
using NUnit.Framework.Internal;
using NUnit.Framework.Internal.Builders;
using NUnit.Framework.Internal.Commands;

namespace UnityEngine.TestTools
{
    [AttributeUsage(AttributeTargets.Method)]
    public class UnityTestAttribute : NUnitAttribute, ISimpleTestBuilder, IImplyFixture, IWrapTestMethod
    {
        private readonly NUnitTestCaseBuilder builder = new NUnitTestCaseBuilder();

        // NUnit refuses a non-void test without an expected result; the command below never compares it
        public TestMethod BuildFrom(IMethodInfo method, Test suite) =>
            builder.BuildTestMethod(method, suite, new TestCaseParameters { ExpectedResult = new object() });

        public TestCommand Wrap(TestCommand command) => new EnumeratorCommand(command);

        private sealed class EnumeratorCommand : DelegatingTestCommand
        {
            private const int MaxFrames = 200000;

            public EnumeratorCommand(TestCommand innerCommand) : base(innerCommand)
            {
            }

            // the scene the SetUp asked for is loaded first; then every yield (null, WaitForEndOfFrame, nested
            // IEnumerator stepped the same way) runs one frame, WaitForSeconds runs frames until the game clock passes it
            public override TestResult Execute(TestExecutionContext context)
            {
                SceneManagement.SceneManager.LoadPendingScene();
                Engine.FlushDestroys();
                var testMethod = (TestMethod)Test;
                var stack = new Stack<IEnumerator>();
                stack.Push((IEnumerator)testMethod.Method.Invoke(context.TestObject, testMethod.Arguments));
                var frames = 0;
                while (stack.Count > 0)
                {
                    var top = stack.Peek();
                    var moved = top.MoveNext();
                    Engine.FlushDestroys();
                    if (!moved)
                    {
                        stack.Pop();
                        continue;
                    }
                    if (top.Current is IEnumerator nested)
                    {
                        stack.Push(nested);
                        continue;
                    }
                    // Only WaitForSeconds waits on the clock; any other value, such as an
                    // AsyncOperation that Unity would wait out, runs one frame.
                    var until = top.Current is WaitForSeconds wait ? Time.clock + wait.seconds : 0;
                    do
                    {
                        if (++frames > MaxFrames)
                        {
                            Assert.Fail($"The test did not end within {MaxFrames} frames.");
                        }
                        Engine.RunFrame();
                    } while (Time.clock < until);
                }
                context.CurrentResult.SetResult(ResultState.Success);
                return context.CurrentResult;
            }
        }
    }
}
