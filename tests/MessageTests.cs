/*
 * Round-trips the connect messages through BinaryWriter and BinaryReader over a MemoryStream. Save
 * writes a message and checks that GetLength matches the number of bytes written. Load sets the
 * sub-message flag on a fresh instance, reads into it, and checks that every byte was consumed.
 * The facts then pin exact bytes where the test states them, and compare fields after loading.
 */
using System;
using System.IO;

using WELRIFEN.TCP_TP;
using XDR;
using Xunit;

namespace WELRIFEN.Tests
{
	public class MessageTests
	{
		static byte[] Save(IMessage message)
		{
			MemoryStream stream = new MemoryStream();
			message.Save(new BinaryWriter(stream));
			Assert.Equal(message.GetLength(), (int)stream.Length);
			return stream.ToArray();
		}

		static T Load<T>(byte[] bytes, bool subMessage) where T : IMessage, new()
		{
			T message = new T();
			// The flag is set before Load because it decides whether Load expects the message ID
			// at the start of the stream.
			message.SetSubMessageFlag(subMessage);
			MemoryStream stream = new MemoryStream(bytes);
			message.Load(new BinaryReader(stream));
			// Position equal to the length shows that Load read neither fewer nor more bytes than
			// Save wrote.
			Assert.Equal(bytes.Length, (int)stream.Position);
			return message;
		}

		[Fact]
		public void EachMessageLoadsBackWhatItSavedInExactlyItsLength()
		{
			Assert.Equal(new byte[] { 0x06, 0x2C, 0x7F, 0xEA }, Save(new ReqConnect()));
			Load<ReqConnect>(Save(new ReqConnect()), false);

			AnsConnect ansConnect = new AnsConnect();
			// With the top bit set, 0x80010203 is out of int range, so this checks that it is
			// saved as the big-endian bytes 80 01 02 03 after the first four and loads back
			// unchanged.
			ansConnect.errorCode = 0x80010203;
			byte[] ansConnectBytes = Save(ansConnect);
			Assert.Equal(new byte[] { 0x80, 0x01, 0x02, 0x03 }, ansConnectBytes[4..]);
			Assert.Equal(0x80010203u, Load<AnsConnect>(ansConnectBytes, false).errorCode);

			ReqSecureConnect reqSecureConnect = new ReqSecureConnect();
			reqSecureConnect.n.AddRange(new byte[] { 1, 2, 3 });
			reqSecureConnect.e.Add(255);
			byte[] reqSecureConnectBytes = Save(reqSecureConnect);
			// The expected 16 bytes include the 3 and the 1 bytes put into n and e.
			Assert.Equal(4 + 4 + 3 + 4 + 1, reqSecureConnectBytes.Length);
			ReqSecureConnect reqSecureConnectLoaded = Load<ReqSecureConnect>(reqSecureConnectBytes, false);
			Assert.Equal(reqSecureConnect.n, reqSecureConnectLoaded.n);
			Assert.Equal(reqSecureConnect.e, reqSecureConnectLoaded.e);

			AnsSecureConnect ansSecureConnect = new AnsSecureConnect();
			ansSecureConnect.IV.AddRange(new byte[] { 9, 8 });
			ansSecureConnect.Key_Cipher.Add(7);
			ansSecureConnect.Key_SHA1.AddRange(new byte[] { 6, 5, 4 });
			ansSecureConnect.errorCode = 42;
			AnsSecureConnect ansSecureConnectLoaded = Load<AnsSecureConnect>(Save(ansSecureConnect), false);
			Assert.Equal(ansSecureConnect.IV, ansSecureConnectLoaded.IV);
			Assert.Equal(ansSecureConnect.Key_Cipher, ansSecureConnectLoaded.Key_Cipher);
			Assert.Equal(ansSecureConnect.Key_SHA1, ansSecureConnectLoaded.Key_SHA1);
			Assert.Equal(42u, ansSecureConnectLoaded.errorCode);
		}

		[Fact]
		public void SubMessageIsSavedAndLoadedWithoutItsID()
		{
			AnsConnect ansConnect = new AnsConnect();
			ansConnect.SetSubMessageFlag(true);
			ansConnect.errorCode = 7;
			byte[] bytes = Save(ansConnect);
			// Only the big-endian 7 remains, without the four leading bytes that the top-level
			// AnsConnect above carries.
			Assert.Equal(new byte[] { 0, 0, 0, 7 }, bytes);
			Assert.Equal(7u, Load<AnsConnect>(bytes, true).errorCode);
		}

		[Fact]
		public void LoadOfAnotherMessagesIDThrows()
		{
			byte[] bytes = Save(new ReqConnect());
			// Both loads throw XDRException because the stream holds ReqConnect's bytes, not the
			// ID each of these types expects.
			Assert.Throws<XDRException>(() => Load<AnsConnect>(bytes, false));
			Assert.Throws<XDRException>(() => Load<ReqSecureConnect>(bytes, false));
		}
	}
}
