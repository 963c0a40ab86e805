using System.Runtime.InteropServices;
using System.Runtime.Loader;
using Xunit;

// The three reader stand-ins keep their state in this one process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Obbetia.Tests;

/// <summary>The callback that a poll calls with its result.</summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void PollCallback(int result);

public class UnsupportedTests
{
    /// <summary>Loads a part where its driver cannot be loaded.</summary>
    sealed class NoDriverContext() : AssemblyLoadContext(isCollectible: true)
    {
        protected override IntPtr LoadUnmanagedDll(string unmanagedDllName) =>
            throw new DllNotFoundException(unmanagedDllName);
    }

    [Theory]
    [InlineData(typeof(NFCMifareLibNet), "NFCMifareOpen")]
    [InlineData(typeof(NFCFelicaLibNet), "NFCFelicaOpen")]
    [InlineData(typeof(NFCHFTagLibNet), "NFCHFTagOpen")]
    public void WrapperAnswersFunctionUnsupportWhenTheDriverCannotBeLoaded(Type part, string open)
    {
        var context = new NoDriverContext();
        try
        {
            var api = context.LoadFromAssemblyPath(part.Assembly.Location).GetType(part.FullName + "+Api")!;
            Assert.Equal(NFCMifareLibNet.Def.FUNCTION_UNSUPPORT, api.GetMethod(open)!.Invoke(null, [IntPtr.Zero]));
        }
        finally
        {
            context.Unload();
        }
    }
}
