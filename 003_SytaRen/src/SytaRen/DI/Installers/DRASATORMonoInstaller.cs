namespace SytaRen.DI.Installers
{
    using Zenject;

    /// <summary>
    /// Scene-side entry point that hands its container to DRASATORInstaller.
    /// </summary>
    public class DRASATORMonoInstaller : MonoInstaller
    {
        public override void InstallBindings()
        {
            DRASATORInstaller.Install(Container);
        }
    }
}
