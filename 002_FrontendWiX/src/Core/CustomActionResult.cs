/*
 * The two outcomes every service method hands back to its caller.
 */
namespace Frontend.WiX.Core
{
    public enum CustomActionResult
    {
        Success,
        Failure
    }
}
