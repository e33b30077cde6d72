/*
 * Checks that a CommObj survives being written and read back with each payload shape the FocusLock
 * program sends, and that it stays on one line.
 */
using CommunicationObjects;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class SerializerTests
{
	[Fact]
	public void CommObjRoundTripsOnOneLine()
	{
		// The cases are a bool reply, a text reply such as an error message, and null as sent for
		// Connect.
		foreach (object[] payload in new[] { new object[] { true }, new object[] { "text" }, null })
		{
			CommObj message = new CommObj { TransactionID = 7 };
			message.Command.CommandStr = "IsConnected";
			message.Command.Payload = payload;
			string text = Serializer.SerializeObject(message);
			// The receiver ends a message at each '\n'.
			Assert.DoesNotContain("\n", text);
			CommObj read = Serializer.DeSerializeObject<CommObj>(text);
			Assert.Equal(7u, read.TransactionID);
			Assert.Equal("IsConnected", read.Command.CommandStr);
			Assert.Equal(payload, (object[])read.Command.Payload);
		}
	}
}
