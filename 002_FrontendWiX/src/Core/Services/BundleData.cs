using Frontend.WiX.Core.Abstractions;

namespace Frontend.WiX.Core.Services
{
    /// <summary>
    /// This bundle's own registration data; both values must match the bundle's authoring.
    /// </summary>
    public sealed class BundleData : IBundleData
    {
        public string Name => "SytaRen";

        public string UpgradeCode => "{4ACD35E5-F86B-480D-9EF7-70099B0E7C56}";
    }
}
