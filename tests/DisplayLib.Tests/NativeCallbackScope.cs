using System;
using System.Reflection;
using Alsaren.ProcessUnits.DisplayLib;

// ImagePPNetCallBack keeps the first parameter store registered for the whole process (one store
// per system); tests that each make their own store run one at a time and forget it afterwards.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DisplayLib.Tests
{
    /// <summary>
    /// Base of test classes whose units register native parameter callbacks: before and after
    /// each test the callback bridge forgets the parameter store it kept, so the test's own store
    /// is the one read.
    /// </summary>
    public abstract class NativeCallbackScope : IDisposable
    {
        protected NativeCallbackScope() { Forget(); }

        public void Dispose() { Forget(); }

        private static void Forget()
        {
            typeof(ImagePPNetCallBack).GetField("_imagePtr", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }
    }
}
