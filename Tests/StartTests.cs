/*
 * Checks that the embedded USB library is served by its full assembly name and that the start-up
 * OS check passes.
 */
using System.Reflection;
using USBLibrary;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelbeZa.Tests
{
    public class StartTests
    {
        [Fact]
        public void EmbeddedUSBLibraryIsServedByFullNameOnWindows10()
        {
            EmbeddedAssembly.Load("BelbeZa.Dlls.USBLibrary.dll", "USBLibrary.dll");

            Assembly served = EmbeddedAssembly.Get(typeof(USBDevices).Assembly.FullName);
            Assert.NotNull(served);
            Assert.NotNull(served.GetType("USBLibrary.USBDevices"));
            // An unknown name yields null rather than some other assembly.
            Assert.Null(EmbeddedAssembly.Get("Other, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null"));
            // The Windows stand-in reports version 10.0, which the start accepts.
            MethodInfo isValidOS = typeof(Program).GetMethod("IsValidOS", BindingFlags.NonPublic | BindingFlags.Static);
            Assert.True((bool)isValidOS.Invoke(null, null));
        }
    }
}
