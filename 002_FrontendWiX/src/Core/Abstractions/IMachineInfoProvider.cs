namespace Frontend.WiX.Core.Abstractions
{
    public interface IMachineInfoProvider
    {
        /// <summary>
        /// The computer's manufacturer and model.
        /// </summary>
        string GetComputerModel();
    }
}
