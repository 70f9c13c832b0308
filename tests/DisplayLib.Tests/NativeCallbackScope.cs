using System;
using System.Reflection;
using Alsaren.ProcessUnits.DisplayLib;

// ImagePPNetCallBack keeps the first parameter store registered for the whole process (one store
// per system); tests that each make their own store run one at a time and forget it afterwards.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DisplayLib.Tests
{
    /// <summary>
    /// Base of test classes whose units register native parameter callbacks: after each test the
    /// callback bridge forgets the parameter store it kept, so the next test's store is read.
    /// </summary>
    public abstract class NativeCallbackScope : IDisposable
    {
        public void Dispose()
        {
            typeof(ImagePPNetCallBack).GetField("_imagePtr", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }
    }
}
