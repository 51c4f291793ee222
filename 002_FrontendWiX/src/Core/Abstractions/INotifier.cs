/*
 * A single ShowError call through which services report failures as text.
 */
namespace Frontend.WiX.Core.Abstractions
{
    public interface INotifier
    {
        void ShowError(string text);
    }
}
