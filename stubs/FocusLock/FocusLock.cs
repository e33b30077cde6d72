// Plain stand-in of the FocusLock application, the program that drives a focus-lock device:
// it answers the component's commands from two flags instead of a device.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using CommunicationObjects;

namespace FocusLock
{
	public static class Program
	{
		static bool connected = false;
		static bool lockRunning = false;

		public static void Main()
		{
			TcpListener listener = Listen(9478);
			Console.WriteLine("FocusLock listening on port " + ((IPEndPoint)listener.LocalEndpoint).Port);
			while (true)
			{
				using (TcpClient client = listener.AcceptTcpClient())
				{
					StreamReader reader = new StreamReader(client.GetStream());
					StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
					string line;
					while ((line = reader.ReadLine()) != null)
					{
						CommObj message = Serializer.DeSerializeObject<CommObj>(line);
						object[] payload = Answer(message.Command);
						message.TimeStamp = DateTime.Now;
						message.Command.Payload = payload;
						writer.Write(Serializer.SerializeObject(message) + '\n');
						if (message.Command.CommandStr == "CloseFocusLock") { return; }
					}
				}
			}
		}

		/// <summary>
		/// Takes the first free port from the given one up, so a second instance takes the next.
		/// </summary>
		static TcpListener Listen(int port)
		{
			while (true)
			{
				TcpListener listener = new TcpListener(IPAddress.Parse("127.0.0.121"), port);
				try
				{
					listener.Start();
					return listener;
				}
				catch (SocketException)
				{
					port++;
				}
			}
		}

		/// <summary>
		/// Applies the command and returns the reply's payload; an error turns the command into "Error".
		/// </summary>
		static object[] Answer(CommandObject command)
		{
			switch (command.CommandStr)
			{
				case "Connect":
					connected = true;
					return null;
				case "Disconnect":
					connected = false;
					lockRunning = false;
					return null;
				case "IsConnected":
				case "IsLockReady":
					return new object[] { connected };
				case "IsLockRunning":
				case "IsAtFocus":
					return new object[] { lockRunning };
				case "StartLock":
					if (!connected)
					{
						command.CommandStr = "Error";
						return new object[] { "Devices are not connected" };
					}
					lockRunning = true;
					return null;
				case "StopLock":
					lockRunning = false;
					return null;
				case "InterfaceVersionNumber":
					return new object[] { Assembly.GetExecutingAssembly().GetName().Version.ToString() };
				case "CloseFocusLock":
					return null;
				default:
					string name = command.CommandStr;
					command.CommandStr = "Error";
					return new object[] { "Unknown command " + name };
			}
		}
	}
}
