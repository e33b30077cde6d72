/*
 * Runs the component against a freshly started FocusLock process for each test and checks a full
 * session, the error reply and a timeout. The constructor starts the process and blocks until its
 * first output line reports port 9478, so the component is made only once the listener is up.
 * Dispose kills the process if it is still alive. Tests run one at a time, by the assembly
 * attribute in SerializerTests, so each new process can take the same port.
 */
using System;
using System.Diagnostics;
using System.IO;
using ScriptFocusLock;
using Xunit;

/// <summary>
/// Each test runs against its own FocusLock stand-in, started before the component is made.
/// </summary>
public class ScriptFocusLockTests : IDisposable
{
	readonly Process standIn;

	public ScriptFocusLockTests()
	{
		string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/FocusLock/bin/FocusLock");
		standIn = Process.Start(new ProcessStartInfo(path) { UseShellExecute = false, RedirectStandardOutput = true });
		// Listen moves on to the next port when one is taken, so this check fails if an earlier
		// process still holds 9478.
		Assert.Equal("FocusLock listening on port 9478", standIn.StandardOutput.ReadLine());
	}

	public void Dispose()
	{
		if (!standIn.HasExited) { standIn.Kill(); }
		// This also waits after Kill, so the process has ended before the next test starts another
		// one.
		standIn.WaitForExit();
	}

	[Fact]
	public void Session()
	{
		ScriptFocusLock.ScriptFocusLock focusLock = new ScriptFocusLock.ScriptFocusLock();
		ScriptFocusLockInfo info = new ScriptFocusLockInfo();
		Assert.True(info.isLicensed);
		Assert.Equal(typeof(ScriptFocusLockInfo).Assembly.GetName().Version.ToString(), info.InterfaceVersionNumber);
		Assert.Equal(info.InterfaceVersionNumber, focusLock.InterfaceVersionNumber);
		Assert.Equal("2.0.0.0", focusLock.FocusLockVersion);
		Assert.True(focusLock.isRunning());
		focusLock.ConnectDevices();
		Assert.True(focusLock.isConnected());
		// The FocusLock program answers both IsConnected and IsLockReady from its connected flag,
		// so both are expected to hold after connecting.
		Assert.True(focusLock.isLockAvailable());
		focusLock.StartLock();
		Assert.True(focusLock.isLockRunning());
		Assert.True(focusLock.isAtFocus());
		focusLock.StopLock();
		// IsAtFocus is answered from the same lockRunning flag as IsLockRunning, and StopLock
		// clears that flag.
		Assert.False(focusLock.isAtFocus());
		focusLock.DisconnectDevices();
		Assert.False(focusLock.isConnected());
		focusLock.CloseFocusLock();
		// After replying to CloseFocusLock the program returns from Main, so its exit within 5 s
		// is the check.
		Assert.True(standIn.WaitForExit(5000));
	}

	[Fact]
	public void StartsFocusLockBesideTheLibrary()
	{
		// One instance runs, so instance 1 is started from the library's folder and takes the next port.
		string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/FocusLock/bin/Debug/net48/FocusLock.exe");
		File.Copy(exe, Path.Combine(Path.GetDirectoryName(typeof(ScriptFocusLockInfo).Assembly.Location), "FocusLock.exe"), true);
		// CloseFocusLock then ends that second process.
		new ScriptFocusLock.ScriptFocusLock(1).CloseFocusLock();
	}

	[Fact]
	public void ErrorAndTimeout()
	{
		ScriptFocusLock.ScriptFocusLock focusLock = new ScriptFocusLock.ScriptFocusLock(0);
		// Without ConnectDevices the program changes the command to "Error" with this message,
		// which the test expects to surface as a plain Exception.
		Exception error = Assert.Throws<Exception>(() => focusLock.StartLock());
		Assert.Equal("Devices are not connected", error.Message);
		Assert.False(focusLock.isLockRunning());
		// STOP freezes the process, so the next call gets no reply and must end in
		// TimeoutException; CONT resumes it, and the connected flag is still false.
		Signal("STOP");
		Assert.Throws<TimeoutException>(() => focusLock.isConnected());
		Signal("CONT");
		Assert.False(focusLock.isConnected());
	}

	void Signal(string name)
	{
		// Runs the system kill command, for example "kill -STOP 1234", so this needs a system that
		// has it.
		Process.Start("kill", "-" + name + " " + standIn.Id).WaitForExit();
	}
}
