/*
 * Covers two wire formats. For ORION binary packets it checks header packing and unpacking with
 * CRC and length checks, unpacking an EVENT into named message parameters, and round trips through
 * MessagePacker. For ORIONPRO XML frames over HTTP it checks how GetFrameInfo finds frames in a
 * receive buffer, how an ONRSEVENT call unpacks, and that only an acknowledgement packs. The
 * binary header takes the first 36 bytes of a packet: the CRC is at offset 0 and covers the bytes
 * from offset 4, and Len is at offset 8.
 */
using System;
using System.Text;
using Orion;
using Xunit;

namespace OrionTests
{
    /// <summary>The ORION binary packets and the ORIONPRO XML frames.</summary>
    public class WireFormatTests
    {
        /// <summary>
        /// Makes a zeroed packet of the given length that holds only a packed header. The Len that
        /// comes back after unpacking equals the buffer length.
        /// </summary>
        static byte[] Packet(ORIONMessage.TYPE type, int length)
        {
            byte[] buff = new byte[length];
            ORIONMessage.HEADER header = new ORIONMessage.HEADER();
            header.PacketType = (uint)type;
            header.Counter = 7;
            Assert.True(header.Pack(buff));
            return buff;
        }

        [Fact]
        public void HeaderCrcAndLengthsAreChecked()
        {
            // Fixes the CRC of a short input, so any change in the algorithm fails here.
            Assert.Equal(0x04030204u, ORIONMessage.SYS.GetCRC(new byte[] { 1, 2, 3, 4, 5 }, 0));

            byte[] ack = Packet(ORIONMessage.TYPE.CLIENT_ACK, 36);
            ORIONMessage msg = new ORIONMessage(ack);
            Assert.True(msg.Unpack());
            Assert.Equal(ORIONMessage.TYPE.CLIENT_ACK, msg.Type);
            Assert.Equal(7u, msg.Header.Counter);
            Assert.Equal(36u, msg.Header.Len);
            Assert.Equal(0u, msg.Header.PacketLen);

            byte[] bad = (byte[])ack.Clone();
            // Flipping one bit at offset 16, inside the CRC-covered range, makes Unpack refuse the
            // packet.
            bad[16] ^= 1;
            Assert.False(new ORIONMessage(bad).Unpack());

            // Len says 40 but the buffer holds 36: refused even with a matching CRC
            bad = (byte[])ack.Clone();
            // Len is written as 40 and the CRC is recomputed from offset 4, so the CRC check
            // passes and only the length check against the 36-byte buffer rejects the packet.
            ORIONMessage.SYS.UintToBytes(40, bad, 8);
            ORIONMessage.SYS.UintToBytes(ORIONMessage.SYS.GetCRC(bad, 4), bad, 0);
            Assert.False(new ORIONMessage(bad).Unpack());

            // a sound header whose body length is wrong for its type
            Assert.False(new ORIONMessage(Packet(ORIONMessage.TYPE.EVENT, 44)).Unpack());
            Assert.True(new ORIONMessage(Packet(ORIONMessage.TYPE.TIME_ANSWER, 44)).Unpack());
            Assert.False(new ORIONMessage(Packet((ORIONMessage.TYPE)99, 36)).Unpack());
            Assert.False(new ORIONMessage(new byte[20]).Unpack());
        }

        [Fact]
        public void EventUnpacksIntoTheMessageParams()
        {
            // Body layout after the 36-byte header: Time1 at 36, Time2 at 40, Color at 44, then
            // text from 48 in an 80-byte field, so 48 + 80 = 128 bytes.
            byte[] buff = new byte[128];
            ORIONMessage.SYS.UintToBytes(1111, buff, 36);
            ORIONMessage.SYS.UintToBytes(2222, buff, 40);
            ORIONMessage.SYS.UintToBytes(3, buff, 44);
            ORIONMessage.SYS.StringToBytes("Fire\t12", buff, 48, 80);
            ORIONMessage.HEADER header = new ORIONMessage.HEADER();
            header.PacketType = (uint)ORIONMessage.TYPE.EVENT;
            header.Pack(buff);

            // The message starts untyped. Unpack sets its Type and fills one parameter per field.
            Message msg = new Message("", buff);
            Assert.True(MessagePacker.Unpack(msg));
            Assert.Equal(MessageType.MESSAGE_ARM_ORION, msg.Type);
            Assert.Equal(ORIONMessage.TYPE.EVENT, (ORIONMessage.TYPE)msg.Get("OrionType"));
            Assert.Equal(1111u, msg.Get("Time1"));
            Assert.Equal(2222u, msg.Get("Time2"));
            Assert.Equal(3u, msg.Get("Color"));
            Assert.Equal("Fire\t12", msg.Get("EventText"));
            // The debug text starts with OrionType as its number, 2 for EVENT.
            Assert.StartsWith("OrionType: 2 ", MessagePacker.DebugMessage(msg));
        }

        /// <summary>
        /// Sets the fields every packet shares plus name/value pairs from fields. It packs the
        /// message into Content and unpacks those bytes into a new message. It returns that new
        /// message after checking that the shared fields survived.
        /// </summary>
        static Message RoundTrip(ORIONMessage.TYPE type, params object[] fields)
        {
            Message msg = new Message(MessageType.MESSAGE_ARM_ORION);
            msg.Set("OrionType", type);
            msg.Set("Counter", 5u);
            msg.Set("IPAddress", 0x0100007Fu);
            for (int i = 0; i < fields.Length; i += 2)
                msg.Set((string)fields[i], fields[i + 1]);
            Assert.True(MessagePacker.Pack(msg));
            Message back = new Message("", msg.Content);
            Assert.True(MessagePacker.Unpack(back));
            Assert.Equal((uint)type, back.Get("OrionType"));
            Assert.Equal(5u, back.Get("Counter"));
            Assert.Equal(0x0100007Fu, back.Get("IPAddress"));
            return back;
        }

        [Fact]
        public void PackMirrorsUnpack()
        {
            Message part = RoundTrip(ORIONMessage.TYPE.PART_CONTROL, "Time1", 10u, "Time2", 20u, "Part", 3u, "Command", ORIONMessage.PARTCONTROL.ARM);
            // 52 bytes: the 36-byte header plus 16 body bytes.
            Assert.Equal(52, part.Content.Length);
            Assert.Equal(10u, part.Get("Time1"));
            Assert.Equal(20u, part.Get("Time2"));
            Assert.Equal(3u, part.Get("Part"));
            Assert.Equal((uint)ORIONMessage.PARTCONTROL.ARM, part.Get("Command"));

            Message guardian = RoundTrip(ORIONMessage.TYPE.GUARDIAN_INFO, "LastName", "Ivanov", "FirstName", "Petr");
            Assert.Equal("Ivanov", guardian.Get("LastName"));
            Assert.Equal("Petr", guardian.Get("FirstName"));
            // A string field that was never set comes back as "".
            Assert.Equal("", guardian.Get("MiddleName"));

            // SERVER_REQUEST has no body, so it packs to just the header.
            Assert.Equal(36, RoundTrip(ORIONMessage.TYPE.SERVER_REQUEST).Content.Length);

            // every type packs to the length its Unpack accepts; an unknown one does not pack
            foreach (ORIONMessage.TYPE type in Enum.GetValues(typeof(ORIONMessage.TYPE)))
            {
                ORIONMessage orion = new ORIONMessage(type);
                Assert.True(orion.Pack(), type.ToString());
                Assert.True(new ORIONMessage(orion.Content).Unpack(), type.ToString());
            }
            Assert.False(new ORIONMessage((ORIONMessage.TYPE)99).Pack());
        }

        /// <summary>
        /// An XML-RPC ONRSEVENT call whose struct members are ints; the tests expect them back as
        /// strings.
        /// </summary>
        const string OnRsEvent = "<?xml version=\"1.0\" encoding=\"Windows-1251\" ?><methodCall><methodName>ONRSEVENT</methodName><params><param><value><struct>"
            + "<member><name>EVENT</name><value><int>24</int></value></member>"
            + "<member><name>ADDRPORT</name><value><int>2</int></value></member>"
            + "<member><name>ADDRDEVICE</name><value><int>12</int></value></member>"
            + "<member><name>IDPERSON</name><value><int>5</int></value></member>"
            + "</struct></value></param></params></methodCall>";

        [Fact]
        public void ProFrameSearch()
        {
            // The HTTP request head "POST / HTTP/1.1\r\n\r\n" is 19 characters, so the XML frame
            // starts at offset 19. The trailing "<?xml " begins a next frame that is never
            // finished.
            byte[] data = Encoding.Default.GetBytes("POST / HTTP/1.1\r\n\r\n" + OnRsEvent + "<?xml ");
            ORIONPROMessagePacker.FrameInfo good = ORIONPROMessagePacker.GetFrameInfo(data, 0, data.Length);
            Assert.Equal(ORIONPROMessagePacker.FrameType.Good, good.FrameType);
            Assert.Equal(19, good.Offset);
            // The frame ends where the method call ends, before the next "<?xml".
            Assert.Equal(OnRsEvent.Length, good.Count);

            int rest = good.Offset + good.Count;
            // Dropping the last byte cuts only the trailing fragment, so the first frame is still
            // Good.
            ORIONPROMessagePacker.FrameInfo partial = ORIONPROMessagePacker.GetFrameInfo(data, 0, data.Length - 1);
            Assert.Equal(ORIONPROMessagePacker.FrameType.Good, partial.FrameType);
            // When the window ends one byte before the end of the frame, the frame is Partial, and
            // Count runs from offset 19 to the end of the window.
            partial = ORIONPROMessagePacker.GetFrameInfo(data, 0, rest - 1);
            Assert.Equal(ORIONPROMessagePacker.FrameType.Partial, partial.FrameType);
            Assert.Equal(19, partial.Offset);
            Assert.Equal(rest - 1 - 19, partial.Count);

            // a window that starts past the buffer's start ends at offset + size
            good = ORIONPROMessagePacker.GetFrameInfo(data, 10, rest - 10);
            Assert.Equal(ORIONPROMessagePacker.FrameType.Good, good.FrameType);
            Assert.Equal(OnRsEvent.Length, good.Count);
            partial = ORIONPROMessagePacker.GetFrameInfo(data, 10, rest - 11);
            Assert.Equal(rest - 1 - 19, partial.Count);

            // The first 18 bytes hold no XML start, so the result is Bad with Offset -1.
            ORIONPROMessagePacker.FrameInfo bad = ORIONPROMessagePacker.GetFrameInfo(data, 0, 18);
            Assert.Equal(ORIONPROMessagePacker.FrameType.Bad, bad.FrameType);
            Assert.Equal(-1, bad.Offset);
        }

        [Fact]
        public void ProEventUnpacksAndOnlyTheAcknowledgePacks()
        {
            Message msg = new Message("", Encoding.Default.GetBytes(OnRsEvent));
            Assert.True(ORIONPROMessagePacker.Unpack(msg, true));
            Assert.Equal(MessageType.MESSAGE_ARM_ORION, msg.Type);
            Assert.Equal("24", msg.Get("EVENT"));
            Assert.Equal("2", msg.Get("ADDRPORT"));
            // DEBUG lists the struct members as name=value pairs, in the order they appear.
            Assert.Equal("EVENT=24, ADDRPORT=2, ADDRDEVICE=12, IDPERSON=5", msg.Get("DEBUG"));

            // A call with another method name and a call cut short are both refused.
            Assert.False(ORIONPROMessagePacker.Unpack(new Message("", Encoding.Default.GetBytes(OnRsEvent.Replace("ONRSEVENT", "OTHER"))), false));
            Assert.False(ORIONPROMessagePacker.Unpack(new Message("", Encoding.Default.GetBytes("<?xml version=\"1.0\" ?><methodCall>")), false));

            Message ack = new Message(MessageType.ACKNOWLEDGE_ARM_ORION);
            Assert.True(ORIONPROMessagePacker.Pack(ack));
            // The acknowledgement packs into an HTTP 200 response; an event message has no packed
            // form and Pack returns false.
            Assert.StartsWith("HTTP/1.1 200 OK\r\n", Encoding.Default.GetString(ack.Content));
            Assert.False(ORIONPROMessagePacker.Pack(new Message(MessageType.MESSAGE_ARM_ORION)));
        }
    }
}
