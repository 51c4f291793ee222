/*
 * Replaces the server, login, error logger, audio capture and configuration bindings with
 * NSubstitute mocks, whose answers come from TestData or fixed values.
 */
using SytaRen.Audio;
using SytaRen.Services;
using SytaRen.TransferModel.Customer;
using SytaRen.TransferModel.External;
using SytaRen.TransferModel.User;
using SytaRen.Utilities;
using SytaRen.Web;
using NSubstitute;
using Zenject;
using Debug = UnityEngine.Debug;

namespace SytaRen.Test
{
    public partial class TestInstaller : Installer<TestInstaller>
    {
        public override void InstallBindings()
        {
            // Removes the concrete server binding and any interface bindings to IServerAPI before
            // the mock is bound.
            Container.Unbind<DRASATORServer>();
            Container.UnbindInterfacesTo<IServerAPI>();
            Container.BindSubstitute<IServerAPI>(DefineServer).AsSingle();
            
            Container.BindSubstitute<ILoginManager>(DefineLogin).AsSingle();
            Container.BindSubstitute<IErrorLogger>(DefineLogger).AsSingle();
            Container.BindSubstitute<IAudioCapture>(DefineAudioCapture).AsSingle();
            
            // AsTransient gives every resolve a new mock set up by DefineConfiguration, while the
            // other mocks are shared as single instances.
            Container.BindSubstitute<Configuration>(DefineConfiguration).AsTransient();
        }

        private void DefineAudioCapture(IAudioCapture mic)
        {
            // Returns a clip with one sample, two channels, 44100 Hz and no streaming.
            mic.TryGetAudioClip()
               .Returns(UnityEngine.AudioClip.Create("empty", 1, 2, 44100, false));
        }

        private void DefineConfiguration(Configuration config)
        {
            config.LANGUAGE.Returns("da-DK");
            config.LANGUAGE_CULTURE.Returns(System.Globalization.CultureInfo.CreateSpecificCulture("da"));
            config.LOGIN_METHOD.Returns(DataSource.UniLogin);
        }

        private void DefineLogger(IErrorLogger logger)
        {
            // The Arg.Do matchers send both string arguments to Debug.LogWarning. The literal
            // false makes this match only calls whose last argument is false.
            logger.LogError(Arg.Do<string>(Debug.LogWarning), Arg.Do<string>(Debug.LogWarning), Arg.Any<UnityEngine.LogType>(), Arg.Any<bool>(), false);
            logger.LogException(Arg.Do<System.Exception>(e =>
            {
                Debug.LogFormat("EXCEPTION CALLSTACK:\n{0}\n", e.StackTrace);
                Debug.LogException(e);
            }));
        }

        private void DefineLogin(ILoginManager login)
        {
            // Reading TestData here runs its generation if the store is still empty.
            login.CurrentUser.Returns(TestData.Get<User>(1));
            login.SelectedInstitution.Returns(TestData.Get<Institution>(1));
        }

        private ResponseDelegate<T> InvokeResponse<T>(T t)
        {
            // Builds an argument matcher that calls the passed ResponseDelegate with t and
            // HttpStatusCode.OK.
            return Arg.InvokeDelegate<ResponseDelegate<T>>(t, System.Net.HttpStatusCode.OK);
        }
    }
}
