namespace Frontend.WiX.Core.Abstractions
{
    public interface IBundleData
    {
        /// <summary>
        /// The name the bundle is registered under among the installed programs.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Names the bundle's family: bundles sharing an upgrade code upgrade one another.
        /// </summary>
        string UpgradeCode { get; }
    }
}
