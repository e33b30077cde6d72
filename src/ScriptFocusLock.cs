/*
 * Lets COM scripting clients drive a separate FocusLock.exe process over a local TCP connection,
 * and registers the assembly for COM at install time by running regasm. Each ScriptFocusLock
 * command is serialized with a new transaction id and sent. The caller then blocks in timerLock
 * until the receive callback (Read, then ParseMessage) removes that id from pendingTransactions,
 * stores any returned value in a static field, or records an error reply. All connection and reply
 * state is static, so every ScriptFocusLock object shares one socket and one set of cached
 * results. A constructor must run before any command, because it starts the server when needed and
 * opens the connection that SendCommand writes to.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using RedCorona.Net;

namespace ScriptFocusLock
{
	/// <summary>
	/// The install hooks start regasm for each framework bitness the OS has and do not wait for it
	/// to exit, so registration may still be running when Install returns.
	/// </summary>
	[RunInstaller(true)]
	public class InstallerCA : Installer
	{
		#region Designer

		private IContainer components;

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			components = new Container();
		}

		#endregion
		private static string root = Environment.ExpandEnvironmentVariables("%systemroot%"); //root folder where the regasm.exe file is located 

		private string regasm32 = root + @"\Microsoft.NET\Framework\v4.0.30319\regasm.exe"; // path to regasm 32 bit
		private string regasm64 = root + @"\Microsoft.NET\Framework64\v4.0.30319\regasm.exe"; // path to regasm 64 bit
		private string install = " /codebase "; // command to install the component
		private string uninstall = " /unregister "; // To unregister the component
		/// <summary>
		/// The quotes keep a location that contains spaces together as one regasm argument.
		/// </summary>
		private string target = "\"" + Assembly.GetExecutingAssembly().Location + "\""; // target component to register

		public override void Install(IDictionary stateSaver)
		{
			base.Install(stateSaver);
			// On a 64-bit OS, both the 32-bit and the 64-bit regasm register the assembly, so
			// 32-bit and 64-bit COM clients can both create it.
			if (Environment.Is64BitOperatingSystem) // to do the registration
			{
				System.Diagnostics.Process.Start(regasm32, install + target); // register component on 32 bit
				System.Diagnostics.Process.Start(regasm64, install + target); // register component on 64 bit
			}
			else
			{
				System.Diagnostics.Process.Start(regasm32, install + target); // register component on 32 bit
			}
		}

		public override void Uninstall(IDictionary savedState)
		{
			if (Environment.Is64BitOperatingSystem)
			{
				System.Diagnostics.Process.Start(regasm64, uninstall + target); // to unregister the component
				System.Diagnostics.Process.Start(regasm32, uninstall + target); // to unregister the component
				// Process.Start returns without waiting, so this pause gives the regasm processes
				// four seconds before base.Uninstall runs.
				System.Threading.Thread.Sleep(4000);
			}
			else
			{
				System.Diagnostics.Process.Start(regasm32, uninstall + target); // to unregister the component
				System.Threading.Thread.Sleep(4000);
			}
			base.Uninstall(savedState); // calls base uninstall()
		}
	}

	[ComVisible(true)]
	[ProgId("FocusLock.Scripting")]
	[ClassInterface(ClassInterfaceType.None)]
	[Guid("cb82db72-34ed-4526-980f-14c2d20f6f9e")]
	public class ScriptFocusLock : IScriptFocusLock
	{
		/// <summary>
		/// Serializes SendCommand across objects and threads, so the id increment, the pending
		/// registration and the send happen as one step.
		/// </summary>
		private static object LockObject = new object();
		/// <summary>
		/// Each FocusLock instance is reached on port plus its instance index; for example,
		/// InstanceTarget 2 connects to this host on port 9480.
		/// </summary>
		internal static string host = "127.0.0.121";
		internal static uint port = 9478;
		/// <summary>
		/// Shared by all objects; constructing another object closes this connection and replaces
		/// it.
		/// </summary>
		static RedCorona.Net.ClientInfo ClientConnection;
		/// <summary>
		/// Error replies, keyed by transaction id, wait here until timerLock finds them.
		/// </summary>
		static KeyedList<uint, CommunicationObjects.CommObj> ErrorMessages = new KeyedList<uint, CommunicationObjects.CommObj>();
		/// <summary>
		/// Ids that have been sent but not answered; this list is also the monitor that
		/// ParseMessage and timerLock synchronize on.
		/// </summary>
		static List<uint> pendingTransactions = new List<uint>();
		static string _focusLockVersion = "1.0.0";
		/// <summary>
		/// Last values reported by the server; each query method has ParseMessage overwrite one of
		/// them, then returns it once its reply arrives.
		/// </summary>
		static bool _isAtFocus = false;
		static bool _isConnected = false;
		static bool _isLockAvailable = false;
		static bool _isLockRunning = false;
		static uint transactionId = 0;

		/// <summary>
		/// Targets instance index 0, the first running FocusLock.
		/// </summary>
		public ScriptFocusLock()
		{
			uint InstanceTarget = 0;
			try
			{
				startFocusLockServer(InstanceTarget);
			}
			catch
			{
				throw;
			}
		}
		/// <summary>
		/// InstanceTarget chooses the FocusLock instance, both for the running-instance count and
		/// as the port offset.
		/// </summary>
		public ScriptFocusLock(uint InstanceTarget)
		{
			try 
			{
				startFocusLockServer(InstanceTarget);
			}
			catch
			{
				throw;
			}
		}
		private static void InitClient(uint InstanceTarget)
		{

			// Closing the old client first leaves only one live connection, even if an earlier
			// object still points at the shared state.
			if (ClientConnection != null) { ClientConnection.Close(); }
			ClientConnection = new RedCorona.Net.ClientInfo(RedCorona.Net.Sockets.CreateTCPSocket(host, Convert.ToInt32(port + InstanceTarget)), false);
			ClientConnection.MessageType = MessageType.SingleMessage;
			// Read is called for each incoming message once BeginReceive starts the asynchronous
			// receive.
			ClientConnection.OnRead += new ConnectionRead(Read);
			ClientConnection.BeginReceive();
		}
		private static bool InstanceIsRunning(uint InstanceTarget)
		{
			// Index N counts as running only when at least N+1 instances exist; for example,
			// target 0 needs one instance and target 1 needs two.
			return CommunicationObjects.RunningInstances.NumberOfRunningInstances() >= (InstanceTarget+1);
		}

		/// <summary>
		/// Removing the reply's id from pendingTransactions is what ends the wait in timerLock. For
		/// query replies, payload[0] is copied into the matching static field first, so the waiter
		/// returns the new value. Replies with unknown commands are ignored, and their callers time
		/// out.
		/// </summary>
		private static void ParseMessage(ClientInfo ci, CommunicationObjects.CommObj messageObj)
		{
			switch (messageObj.Command.CommandStr)
			{
				// Process Message
				case "IsLockReady":
					// The payload must be an object array whose first element is the bool answer;
					// any other shape throws here, on the receive thread.
					_isLockAvailable = (bool)((object[])messageObj.Command.Payload)[0];
					pendingTransactions.Remove(messageObj.TransactionID);
					break;
				case "IsAtFocus":
					_isAtFocus = (bool)((object[])messageObj.Command.Payload)[0];
					pendingTransactions.Remove(messageObj.TransactionID);
					break;
				case "IsConnected":
					_isConnected = (bool)((object[])messageObj.Command.Payload)[0];
					pendingTransactions.Remove(messageObj.TransactionID);
					break;
				case "IsLockRunning":
					_isLockRunning = (bool)((object[])messageObj.Command.Payload)[0];
					pendingTransactions.Remove(messageObj.TransactionID);
					break;
				case "Connect":
					// no payload to modify variables
					pendingTransactions.Remove(messageObj.TransactionID);
					break;
				case "Disconnect":
					// no payload to modify variables
					pendingTransactions.Remove(messageObj.TransactionID);
					break;
				case "StartLock":
					pendingTransactions.Remove(messageObj.TransactionID);
					break;
				case "StopLock":
					pendingTransactions.Remove(messageObj.TransactionID);
					break;
				case "CloseFocusLock":
					pendingTransactions.Remove(messageObj.TransactionID);
					break;
				case "InterfaceVersionNumber":
					_focusLockVersion = (string)((object[])messageObj.Command.Payload)[0];
					pendingTransactions.Remove(messageObj.TransactionID);
					break;
				// The id stays pending here, so timerLock's loop keeps running and finds the error
				// on its next pass.
				case "Error":
					ErrorMessages.Add(new KeyValuePair<uint, CommunicationObjects.CommObj>(messageObj.TransactionID,messageObj)); // <uint,CommandObject>
					break;
				default:
					break;
			}
		}
		/// <summary>
		/// Do not change
		/// </summary>
		private static void Read(RedCorona.Net.ClientInfo ci, string message)
		{
			CommunicationObjects.CommObj dsr_message = CommunicationObjects.Serializer.DeSerializeObject<CommunicationObjects.CommObj>(message);
			// Holding the lock keeps these updates from interleaving with timerLock, which gives
			// the lock up only inside Monitor.Wait.
			lock (pendingTransactions) { ParseMessage(ci, dsr_message); }
		}
		/// <summary>
		/// Launches FocusLock.exe from this assembly's folder when too few instances are running.
		/// It then waits a fixed five seconds, because InitClient connects right away.
		/// </summary>
		private static void startFocusLockServer(uint InstanceTarget)
		{
			if (!InstanceIsRunning(InstanceTarget))
			{
				try
				{
					string focusLockPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
					focusLockPath = Path.Combine(focusLockPath, "FocusLock.exe");
					System.Diagnostics.Process focusLockProcess = new System.Diagnostics.Process();
					focusLockProcess.StartInfo.FileName = focusLockPath;
					focusLockProcess.Start();
					Thread.Sleep(5000);
				}
				catch
				{
					throw;
				}
			}
			InitClient(InstanceTarget);
		}
		/// <summary>
		/// Polls until a reply removes transactionId or the timeout count of passes has run. Each
		/// pass waits up to 10 ms, so the default 500 allows roughly five seconds and
		/// ConnectDevices' 5000 roughly fifty. A matching error reply is consumed and rethrown with
		/// the server's text; an id still pending afterwards raises TimeoutException.
		/// </summary>
		private static bool timerLock(uint transactionId, int timeout = 500 )
		{
			lock (pendingTransactions)
			{
				int counter = 0;
				while (pendingTransactions.Contains(transactionId) & counter < timeout)
				{
					// The error check runs before each wait, so an error that arrives during a
					// wait is caught on the next pass.
					if (ErrorMessages.ContainsKey(transactionId))
					{
						CommunicationObjects.CommObj tmpMsg = ErrorMessages.GetValue(transactionId);
						pendingTransactions.Remove(transactionId);
						ErrorMessages.RemoveValue(transactionId);
						throw new Exception((string)((object[])tmpMsg.Command.Payload)[0]);
					}
					// The timeout counts passes, not milliseconds.
					counter++;
					// Waiting releases the lock, so the receive thread can record the reply.
					Monitor.Wait(pendingTransactions, 10);
				}
				if (pendingTransactions.Contains(transactionId)) { throw new TimeoutException(); }
				return true;
			}
		}
		/// <summary>
		/// Returns the new id so the caller can pass it to timerLock.
		/// </summary>
		private uint SendCommand(string command, object[] payload)
		{
			lock (LockObject)
			{
				// Ids start at 1 in the process and increase by one per command, so objects that
				// share the connection never wait on the same id.
				transactionId++;
				// The id is registered before the send, so even a very fast reply finds an entry
				// to remove.
				lock (pendingTransactions) { pendingTransactions.Add(transactionId); }
				CommunicationObjects.CommObj messageObj = new CommunicationObjects.CommObj();
				messageObj.TransactionID = transactionId;
				messageObj.Command.CommandStr = command;
				messageObj.TimeStamp = System.DateTime.Now;
				messageObj.Command.Payload = payload;
				// Each message goes out as the serialized CommObj followed by a newline.
				ClientConnection.Send(CommunicationObjects.Serializer.SerializeObject<CommunicationObjects.CommObj>(messageObj) + '\n');
				return transactionId;
			}
		}

		/// <summary>
		/// Asks the server for its version, whereas InterfaceVersionNumber reports this assembly's
		/// own version.
		/// </summary>
		public string FocusLockVersion
		{
			get {
				uint transactionId = SendCommand("InterfaceVersionNumber",null);
				try
				{
					timerLock(transactionId);
				}
				catch
				{
					throw;
				}
				return _focusLockVersion;
			}
		}
		
		public void CloseFocusLock()
		{
			uint transactionId = SendCommand("CloseFocusLock",null);
			try
			{
				timerLock(transactionId);
			}
			catch
			{
				throw;
			}
		}
		public void ConnectDevices()
		{
			uint transactionId = SendCommand("Connect",null);
			try
			{
				// Connecting devices gets ten times the default number of waiting passes.
				timerLock(transactionId, 5000);
			}
			catch
			{
				throw;
			}
		}
		public void DisconnectDevices()
		{
			uint transactionId = SendCommand("Disconnect",null);
			try
			{
				timerLock(transactionId);
			}
			catch
			{
				throw;
			}
		}
		public bool isAtFocus()
		{
			uint transactionId = SendCommand("IsAtFocus", null);
			try
			{
				timerLock(transactionId);
			}
			catch
			{
				throw;
			}
			return _isAtFocus;
		}
		public bool isConnected()
		{
			uint transactionId = SendCommand("IsConnected", null);
			try
			{
				timerLock(transactionId);
			}
			catch
			{
				throw;
			}
			return _isConnected;
		}
		public bool isLockAvailable()
		{
			uint transactionId = SendCommand("IsLockReady", null);
			try
			{
				timerLock(transactionId);
			}
			catch
			{
				throw;
			}
			return _isLockAvailable;

		}
		public bool isLockRunning()
		{
			uint transactionId = SendCommand("IsLockRunning", null);
			try
			{
				timerLock(transactionId);
			}
			catch
			{
				throw;
			}
			return _isLockRunning;
		}

		/// <summary>
		/// Answers locally, without contacting the server.
		/// </summary>
		public bool isRunning()
		{
			return true;
		}
		public void StartLock()
		{
			uint transactionId = SendCommand("StartLock", null);
			try
			{
				timerLock(transactionId);
			}
			catch
			{
				throw;
			}
		}
		public void StopLock()
		{
			uint transactionId = SendCommand("StopLock", null);
			try
			{
				timerLock(transactionId);
			}
			catch
			{
				throw;
			}
		}

		public string InterfaceVersionNumber
		{
			get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
		}
	}
	/*KeyedList is a List of KeyValuePairs. Implements extensions to operate by key. Assumes keys are unique.
	 */
	
	internal class KeyedList<TKey, TValue> : List<KeyValuePair<TKey, TValue>>
	{
		/// <summary>
		/// Each method scans the list in order and compares keys with Equals; if a key occurs
		/// twice, the first match is used.
		/// </summary>
		internal bool ContainsKey(TKey Key)
		{
			foreach (KeyValuePair<TKey, TValue> Item in this)
			{
				if (Item.Key.Equals(Key)) { return true; }
			}
			return false;
		}
		internal TValue GetValue(TKey Key)
		{
			foreach (KeyValuePair<TKey,TValue> Item in this)
			{
				if (Item.Key.Equals(Key)) { return Item.Value; }
			}
			// GetValue and RemoveValue throw when the key is absent, which is why timerLock checks
			// ContainsKey first.
			throw new Exception("Key not found");
		}
		internal void RemoveValue(TKey Key)
		{
			foreach (KeyValuePair<TKey, TValue> Item in this)
			{
				// Returning right after Remove means the foreach never advances over the modified
				// list, which would throw.
				if (Item.Key.Equals(Key)) { this.Remove(Item); return; }
			}
			throw new Exception("Key not found");
		}
	}

	// == this is the component part, whats is outside is the host
	[ComVisible(true)]
	[ClassInterface(ClassInterfaceType.None)]
    [ProgId("FocusLock.Scripting.Info")]
	[Guid("963209E0-E783-4277-99D9-603523447970")]
	public class ScriptFocusLockInfo : IScriptFocusLockInfo
	{
		public ScriptFocusLockInfo() {}
		/// <summary>
		/// Always reports true; nothing is checked.
		/// </summary>
		public bool isLicensed { get { return true; }} // this is a check for the component (the component is licensed)
		
		public string InterfaceVersionNumber
		{
			get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); } // this is the way you get the version number in a .net component
		}
	}

	// == this is the interface part, what latebind is using to exposure properties and funcitons
	[Guid("963209E0-E783-4277-99D9-603523447970"),
		ComImport,
		TypeIdentifier,
		InterfaceType(ComInterfaceType.InterfaceIsIDispatch)] // this is the interface for the License, because latebind can only use a interface and not a class
	public interface IScriptFocusLockInfo // this intreface is the method to register the license
	{
		/// <summary>
		/// The dispatch interface type lets late-bound script callers reach these members by name.
		/// </summary>
		bool isLicensed { get; }
		string InterfaceVersionNumber { get; }
	}

	// == Methods and properties that were refer to the FocusLock object
	public interface IScriptFocusLock
	{
		// properties
		string FocusLockVersion { get; }
		/// <summary>
		/// Because ScriptFocusLock sets ClassInterfaceType.None, COM clients reach it only through
		/// the members declared here.
		/// </summary>
		string InterfaceVersionNumber { get; }

		// Focus lock functionality
		void CloseFocusLock();
		void ConnectDevices();
		void DisconnectDevices();
		bool isAtFocus();
		bool isConnected();
		bool isLockAvailable();
		bool isLockRunning();
		bool isRunning();
		void StartLock();
		void StopLock();
	}
}
