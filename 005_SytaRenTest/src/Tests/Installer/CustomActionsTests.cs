/*
 * Calls the WiX custom actions as static methods on a Session object that gathers their log lines
 * and messages. The constructor points the process-wide ProgramData variable at a fresh temporary
 * folder. Dispose puts the old value back and deletes that folder with its contents. The tests
 * check the result of each action, its single log line and whether an error message is shown.
 */
using System;
using System.IO;
using Frontend.WiX;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;

namespace SytaRen.Test.Tests.Installer
{
	/// <summary>
	/// The custom actions as the installer calls them, on this machine: the Tobii folders are found
	/// under the ProgramData folder the environment names, and the calls that need Windows fail here
	/// the way they fail wherever Windows is missing.
	/// </summary>
	public class CustomActionsTests : IDisposable
	{
		/// <summary>
		/// The name gets a new Guid in "N" form, so each test instance has a folder of its own.
		/// </summary>
		private readonly string _programData = Path.Combine(Path.GetTempPath(), "wix-" + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// The old value may be null. Setting null in Dispose then removes the variable again, as
		/// in .NET.
		/// </summary>
		private readonly string _previousProgramData = Environment.GetEnvironmentVariable("ProgramData");
		private readonly Session _session = new Session();

		public CustomActionsTests()
		{
			Directory.CreateDirectory(_programData);
			Environment.SetEnvironmentVariable("ProgramData", _programData);
		}

		public void Dispose()
		{
			Environment.SetEnvironmentVariable("ProgramData", _previousProgramData);
			Directory.Delete(_programData, true);
		}

		[Fact]
		public void RemoveTobiiFoldersDeletesTheTobiiDataFolder()
		{
			var tobii = Path.Combine(_programData, "Tobii");
			Directory.CreateDirectory(Path.Combine(tobii, "Logs"));
			File.WriteAllText(Path.Combine(tobii, "Logs", "service.log"), "left over");
			File.WriteAllText(Path.Combine(_programData, "other.txt"), "kept");

			// Only the Tobii folder and its contents go; a file beside it stays. Success leaves
			// one info line and shows no message.
			Assert.Equal(ActionResult.Success, CustomActions.RemoveTobiiFolders(_session));
			Assert.False(Directory.Exists(tobii));
			Assert.True(File.Exists(Path.Combine(_programData, "other.txt")));
			Assert.Equal(new[] { $"[TOBII] [INFO:] Removed {tobii}" }, _session.LogLines);
			Assert.Empty(_session.Messages);
		}

		[Fact]
		public void FixPermissionsWithoutTobiiFolderHasNothingToDo()
		{
			// With no Tobii folder, the action succeeds and writes one info line.
			Assert.Equal(ActionResult.Success, CustomActions.FixTobiiFileAndFolderPermissions(_session));
			Assert.Equal(new[] { "[TOBII] [INFO:] No Tobii data folder, so no permissions to fix." }, _session.LogLines);
			Assert.Empty(_session.Messages);
		}

		[Fact]
		public void FixPermissionsStopsTheInstallWhereAccessListsAreMissing()
		{
			// FullName is kept because both the log and the message carry the full path.
			var tobii = Directory.CreateDirectory(Path.Combine(_programData, "Tobii")).FullName;

			Assert.Equal(ActionResult.Failure, CustomActions.FixTobiiFileAndFolderPermissions(_session));
			Assert.StartsWith($"[TOBII] [ERROR:] The permissions of {tobii} could not be set: ", Assert.Single(_session.LogLines));
			var message = Assert.Single(_session.Messages);
			Assert.Equal(InstallMessage.Error, message.Key);
			Assert.Equal($"The permissions of the folder {tobii} could not be set.", message.Value.FormatString);
		}

		[Theory]
		[InlineData(nameof(CustomActions.EnsureMoonshotComputer), "The devices of this computer could not be read: ", "This product can only be installed on a Moonshot computer.")]
		[InlineData(nameof(CustomActions.EnsureSameBundleFamily), "The installed bundles could not be read: ", "The installed programs could not be read.")]
		[InlineData(nameof(CustomActions.UninstallOldHello), "The old Hello bundle could not be removed: ", "The old Tobii Hello software could not be removed.")]
		public void ActionsNeedingWindowsStopTheInstallWhereItIsMissing(string action, string logged, string shown)
		{
			// The action is looked up by name among the public static methods and invoked with the
			// session. The boxed ActionResult it returns compares equal to the enum value.
			var result = typeof(CustomActions).GetMethod(action).Invoke(null, new object[] { _session });

			Assert.Equal(ActionResult.Failure, result);
			Assert.StartsWith("[TOBII] [ERROR:] " + logged, Assert.Single(_session.LogLines));
			var message = Assert.Single(_session.Messages);
			Assert.Equal(InstallMessage.Error, message.Key);
			Assert.Equal(shown, message.Value.FormatString);
		}
	}
}
