using System;
using System.Diagnostics;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace CommunicationObjects
{
	/// <summary>
	/// One message between the component and the FocusLock application.
	/// </summary>
	public class CommObj
	{
		public uint TransactionID;
		public DateTime TimeStamp;
		public CommandObject Command = new CommandObject();
	}

	/// <summary>
	/// Replies carry an object array whose first element holds the value; requests send null.
	/// </summary>
	[XmlInclude(typeof(object[]))]
	public class CommandObject
	{
		public string CommandStr;
		public object Payload;
	}

	public static class Serializer
	{
		/// <summary>
		/// Writes the object on one line, since a newline ends a message.
		/// </summary>
		public static string SerializeObject<T>(T obj)
		{
			StringWriter text = new StringWriter();
			XmlWriterSettings settings = new XmlWriterSettings { Indent = false };
			using (XmlWriter writer = XmlWriter.Create(text, settings))
			{
				new XmlSerializer(typeof(T)).Serialize(writer, obj);
			}
			return text.ToString();
		}

		public static T DeSerializeObject<T>(string text)
		{
			return (T)new XmlSerializer(typeof(T)).Deserialize(new StringReader(text));
		}
	}

	public static class RunningInstances
	{
		public static int NumberOfRunningInstances()
		{
			return Process.GetProcessesByName("FocusLock").Length;
		}
	}
}
