using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Threading;
using ScriptFocusLock;
using Xunit;

public class InstallerTests
{
	readonly string log;

	public InstallerTests()
	{
		// InstallerCA reads %systemroot% once, when the class is first used.
		string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/systemroot"));
		Environment.SetEnvironmentVariable("systemroot", root);
		log = Path.Combine(root, "regasm.log");
		File.Delete(log);
	}

	[Fact]
	public void InstallRegistersAndUninstallUnregisters()
	{
		InstallerCA installer = new InstallerCA();
		Hashtable state = new Hashtable();
		installer.Install(state);
		AssertRecords("/codebase");
		File.Delete(log);
		installer.Uninstall(state);
		AssertRecords("/unregister");
	}

	/// <summary>
	/// The tools run on their own, so this waits up to 10 s for them to write.
	/// </summary>
	void AssertRecords(string option)
	{
		string target = " " + option + " " + typeof(InstallerCA).Assembly.Location;
		string[] expected = Environment.Is64BitOperatingSystem
			? new[] { "Framework regasm" + target, "Framework64 regasm" + target }
			: new[] { "Framework regasm" + target };
		for (int i = 0; i < 100 && (!File.Exists(log) || File.ReadAllLines(log).Length < expected.Length); i++) { Thread.Sleep(100); }
		Assert.Equal(expected, File.ReadAllLines(log).OrderBy(line => line).ToArray());
	}
}
