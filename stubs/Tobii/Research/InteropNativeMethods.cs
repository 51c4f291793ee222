// Stands in for the Tobii Pro SDK's native interop entry point that TobiiProSDK.KillTobiiSDK
// reaches by reflection to end the SDK's native thread. The stand-in starts no native thread, so
// there is nothing to end.
namespace Tobii.Research.TobiiProInterop
{
    internal static class InteropNativeMethods
    {
        private static void Terminate()
        {
        }
    }
}
