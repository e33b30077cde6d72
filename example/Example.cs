// Does a script host's part: creates the component's classes and late-binds to its members by name.
using System;
using System.Reflection;
using ScriptFocusLock;

public static class Example
{
	public static void Main(string[] args)
	{
		ScriptFocusLockInfo info = new ScriptFocusLockInfo();
		Console.WriteLine("isLicensed: " + info.isLicensed);
		Console.WriteLine("InterfaceVersionNumber: " + info.InterfaceVersionNumber);
		uint instance = 0;
		// Only a first argument that parses as a uint selects the numbered constructor: "1
		// isConnected" uses instance 1 and starts the loop at index 1, while "isConnected" uses
		// the parameterless one and starts at 0.
		bool numbered = args.Length > 0 && uint.TryParse(args[0], out instance);
		object focusLock = numbered ? new ScriptFocusLock.ScriptFocusLock(instance) : new ScriptFocusLock.ScriptFocusLock();
		for (int i = numbered ? 1 : 0; i < args.Length; i++)
		{
			try
			{
				// The flags accept both methods and property getters, so each argument names a
				// public member that is called with no arguments.
				object result = focusLock.GetType().InvokeMember(args[i], BindingFlags.InvokeMethod | BindingFlags.GetProperty | BindingFlags.Public | BindingFlags.Instance, null, focusLock, null);
				Console.WriteLine(result == null ? args[i] : args[i] + ": " + result);
			}
			catch (Exception e)
			{
				// InvokeMember wraps a member's own exception in another one, so the inner message
				// is shown when there is one.
				Console.WriteLine(args[i] + " failed: " + (e.InnerException ?? e).Message);
			}
		}
	}
}
