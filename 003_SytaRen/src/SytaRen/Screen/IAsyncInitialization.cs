using SytaRen.Loading;

namespace SytaRen.Screen
{
    /// <summary>
    /// A screen that loads data before or while it is shown: it adds its jobs to the task, and
    /// gets the results when the task has completed.
    /// </summary>
    public interface IAsyncInitialization
    {
        void AddAsyncJobs(LoadingTask loadAsync, out bool loadBeforeShow);

        void ProcessResult(LoadingCarry carry);
    }
}
