// Replacement of the RedCorona.Net socket library, which no package registry serves: only the
// members that ScriptFocusLock.cs calls. Messages are text, each ended by '\n'.
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace RedCorona.Net
{
	public enum MessageType { SingleMessage }

	public delegate void ConnectionRead(ClientInfo ci, string text);

	public static class Sockets
	{
		public static Socket CreateTCPSocket(string host, int port)
		{
			Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			socket.Connect(host, port);
			return socket;
		}
	}

	public class ClientInfo
	{
		private readonly Socket socket;
		public MessageType MessageType { get; set; }
		public event ConnectionRead OnRead;

		public ClientInfo(Socket socket, bool startNow)
		{
			this.socket = socket;
			if (startNow) { BeginReceive(); }
		}

		/// <summary>
		/// Reads on a background thread and raises OnRead once for each '\n'-ended message.
		/// </summary>
		public void BeginReceive()
		{
			new Thread(Receive) { IsBackground = true }.Start();
		}

		private void Receive()
		{
			List<byte> pending = new List<byte>();
			byte[] buffer = new byte[4096];
			int count;
			try
			{
				while ((count = socket.Receive(buffer)) > 0)
				{
					for (int i = 0; i < count; i++)
					{
						if (buffer[i] != '\n') { pending.Add(buffer[i]); continue; }
						string text = Encoding.UTF8.GetString(pending.ToArray());
						pending.Clear();
						OnRead?.Invoke(this, text);
					}
				}
			}
			catch (ObjectDisposedException) { }
			catch (SocketException) { }
		}

		public void Send(string text)
		{
			socket.Send(Encoding.UTF8.GetBytes(text));
		}

		public void Close()
		{
			socket.Close();
		}
	}
}
