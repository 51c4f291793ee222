/*
 * Tests the services behind the custom actions against a substitute IWixContext whose finder,
 * registry reader, process service and file system are set up per test. Installed builds a fake
 * uninstall registry with one subkey per entry. Each test checks the CustomActionResult and how
 * many errors the notifier showed. Together these show which cases stop the install and which let
 * it go on.
 */
using System.IO;
using System.Linq;
using Frontend.WiX.Core;
using Frontend.WiX.Core.Services;
using NSubstitute;
using Xunit;

namespace SytaRen.Test.Tests.Installer
{
	/// <summary>
	/// The branches by which the services let the install go on or stop, over fakes of the providers
	/// that need Windows.
	/// </summary>
	public class InstallerServicesTests
	{
		/// <summary>
		/// The exact command the process substitute expects, so only this entry's uninstall string
		/// returns the given exit code.
		/// </summary>
		private const string HelloUninstall = "\"C:\\ProgramData\\Package Cache\\{1}\\TobiiHello.exe\" /uninstall /quiet";

		[Theory]
		[InlineData(CustomActionResult.Success, "USB Root Hub", "Tobii Moonshot Eye Tracker")]
		[InlineData(CustomActionResult.Failure, "USB Root Hub", "Tobii Eye Tracker 5")]
		public void MoonshotDeviceAllowsTheInstall(CustomActionResult expected, params string[] devices)
		{
			var ctx = Substitute.For<IWixContext>();
			ctx.Finder.FindDeviceNames().Returns(devices);

			Assert.Equal(expected, new MoonshotService().EnsureMoonshotDevice(ctx));
			ctx.Notifier.Received(expected == CustomActionResult.Failure ? 1 : 0).ShowError(Arg.Any<string>());
		}

		[Theory]
		[InlineData("SytaRen", "{OURS}", CustomActionResult.Success)]
		[InlineData("sytaren", "{OTHER}", CustomActionResult.Failure)]
		[InlineData("Tobii Experience", "{OTHER}", CustomActionResult.Success)]
		[InlineData("SytaRen", null, CustomActionResult.Success)]
		public void OnlyAnInstalledBundleOfTheSameNameAndAnotherFamilyStopsTheInstall(string name, string upgradeCode, CustomActionResult expected)
		{
			var ctx = Installed(("{1}", name, upgradeCode == null ? null : new[] { upgradeCode }, null));
			ctx.Data.Name.Returns("SytaRen");
			ctx.Data.UpgradeCode.Returns("{ours}");

			Assert.Equal(expected, new BundleService().EnsureSameBundleFamily(ctx));
			ctx.Notifier.Received(expected == CustomActionResult.Failure ? 1 : 0).ShowError(Arg.Any<string>());
		}

		[Theory]
		[InlineData(0, CustomActionResult.Success)]
		[InlineData(3010, CustomActionResult.Success)]
		[InlineData(1603, CustomActionResult.Failure)]
		public void OldHelloBundleIsUninstalledQuietly(int exitCode, CustomActionResult expected)
		{
			// Only the second entry matches, so its command is the only one run. Exit codes 0 and
			// 3010 count as success, and 1603 fails with one error.
			var ctx = Installed(("{0}", "Tobii Experience", null, "experience.exe /uninstall /quiet"),
				("{1}", "Tobii Hello", new[] { "{HELLO}" }, HelloUninstall));
			ctx.ProcessService.Run(HelloUninstall).Returns(exitCode);

			Assert.Equal(expected, new LeftoversService().RemoveOldHelloBundle(ctx));
			ctx.ProcessService.Received(1).Run(Arg.Any<string>());
			ctx.Notifier.Received(expected == CustomActionResult.Failure ? 1 : 0).ShowError(Arg.Any<string>());
		}

		[Fact]
		public void NoOldHelloBundleIsSuccess()
		{
			var ctx = Installed(("{0}", "Tobii Experience", null, "experience.exe /uninstall /quiet"));

			// With no matching entry, the result is success and nothing is run.
			Assert.Equal(CustomActionResult.Success, new LeftoversService().RemoveOldHelloBundle(ctx));
			ctx.ProcessService.DidNotReceive().Run(Arg.Any<string>());
		}

		[Fact]
		public void AFolderInUseStopsTheInstallAfterTheOthersAreRemoved()
		{
			var ctx = Substitute.For<IWixContext>();
			ctx.FileSystemService.GetTobiiFolders().Returns(new[] { "C:\\ProgramData\\Tobii", "C:\\Program Files\\Tobii" });
			// The first deletion throws. The second folder is still deleted, the result is
			// failure, and the error names only the folder that stayed.
			ctx.FileSystemService.When(fs => fs.DeleteFolder("C:\\ProgramData\\Tobii")).Do(_ => throw new IOException("in use"));

			Assert.Equal(CustomActionResult.Failure, new LeftoversService().RemoveTobiiFolders(ctx));
			ctx.FileSystemService.Received().DeleteFolder("C:\\Program Files\\Tobii");
			ctx.Notifier.Received().ShowError(Arg.Is<string>(text => text.Contains("C:\\ProgramData\\Tobii") && !text.Contains("Program Files")));
		}

		private static IWixContext Installed(params (string Id, string Name, string[] UpgradeCodes, string QuietUninstall)[] entries)
		{
			var ctx = Substitute.For<IWixContext>();
			// Each entry's Id becomes a subkey under the uninstall key, and its values are read
			// from that subkey's path. A null upgrade-code array stands for a missing value.
			ctx.RegistryReader.GetSubKeyNames(RegistryReader.UninstallKey).Returns(entries.Select(entry => entry.Id).ToArray());
			foreach (var entry in entries)
			{
				var key = RegistryReader.UninstallKey + "\\" + entry.Id;
				ctx.RegistryReader.GetValue(key, "DisplayName").Returns(entry.Name);
				ctx.RegistryReader.GetValue(key, "BundleUpgradeCode").Returns(entry.UpgradeCodes);
				ctx.RegistryReader.GetValue(key, "QuietUninstallString").Returns(entry.QuietUninstall);
			}
			return ctx;
		}
	}
}
