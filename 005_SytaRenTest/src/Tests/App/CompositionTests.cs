using SytaRen.Loading;
using SytaRen.Services;
using SytaRen.Web;
using Xunit;

namespace SytaRen.Test.Tests.App
{
    public class CompositionTests
    {
        [Fact]
        public void ContainerResolvesTheServicesThatNeedNoPrefab()
        {
            using var program = new TestProgram();
            program.AddLoadingOverlay();
            Assert.NotNull(program.Resolve<Configuration>());
            Assert.NotNull(program.Resolve<IServerAPI>());
            Assert.NotNull(program.Resolve<SessionRecorder>());
            Assert.NotNull(program.Resolve<LoadingTask.Factory>());
        }
    }
}
