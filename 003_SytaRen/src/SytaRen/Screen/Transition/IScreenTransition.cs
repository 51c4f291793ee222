namespace SytaRen.Screen.Transition
{
    /// <summary>
    /// A screen-stack change that is raised as an event and run later by the controller that
    /// receives it.
    /// </summary>
    public interface IScreenTransition
    {
    }
}
