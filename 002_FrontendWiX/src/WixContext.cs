/*
 * Creates, for one installer session, the full set of services the core code uses and exposes them
 * through IWixContext. Only the notifier and logger receive the session. The other services are
 * created without it.
 */
using Microsoft.Deployment.WindowsInstaller;
using Frontend.WiX.Core.Abstractions;
using Frontend.WiX.Core;
using Frontend.WiX.Core.Services;
using Frontend.WiX.Diagnostics;
using Frontend.WiX.Services;

namespace Frontend.WiX
{
    internal sealed class WixContext : IWixContext
    {
        private readonly IDeviceFinder _finder;
        private readonly IBundleData _data;
        private readonly INotifier _notifier;
        private readonly IRegistryReader _registry;
        private readonly IWixLogger _log;
        private readonly IMachineInfoProvider _machineInfoProvider;
        private readonly IProcessService _processService;
        private readonly IFileSystemService _fileSystemService;

        public IDeviceFinder Finder => _finder;
        public IBundleData Data => _data;
        public INotifier Notifier => _notifier;
        public IRegistryReader RegistryReader => _registry;
        public IWixLogger Log => _log;
        public IMachineInfoProvider MachineInfoProvider => _machineInfoProvider;
        public IProcessService ProcessService => _processService;
        public IFileSystemService FileSystemService => _fileSystemService;

        /// <summary>
        /// Each construction creates new service instances, so two contexts never share services.
        /// </summary>
        public WixContext(Session session)
        {
            _finder = new DeviceFinder();
            _data = new BundleData();
            _notifier = new Notifier(session);
            _registry = new RegistryReader();
            _log = new WixLogger(session);
            _machineInfoProvider = new MachineInfoProvider();
            _processService = new ProcessService();
            // This service is created last and receives this context, so it can reach the other
            // services. All fields above are already assigned at that point, even though the
            // constructor has not returned yet.
            _fileSystemService = new FileSystemService(this);
        }
    }
}
