using Frontend.WiX.Core.Abstractions;

namespace Frontend.WiX.Core
{
    /// <summary>
    /// What a service is handed for one custom action call: the machine's providers, the bundle's
    /// own data, and the installer's log and error display.
    /// </summary>
    public interface IWixContext
    {
        IDeviceFinder Finder { get; }
        IBundleData Data { get; }
        INotifier Notifier { get; }
        IRegistryReader RegistryReader { get; }
        IWixLogger Log { get; }
        IMachineInfoProvider MachineInfoProvider { get; }
        IProcessService ProcessService { get; }
        IFileSystemService FileSystemService { get; }
    }
}
