/*
 * Converts ORION messages between a typed form and a byte buffer. A message keeps its fields as
 * named entries in a Hashtable. Pack reads those entries, lays them out in Content at fixed
 * offsets for the message type, and then has HEADER fill the first 36 bytes and the checksum.
 * Unpack goes the other way: HEADER first checks the buffer's length fields and checksum, and then
 * the type's body fields are read back into Params. The SYS helpers do the little-endian number,
 * text and checksum work that both directions share.
 */
using System;
using System.Collections;

namespace Orion
{
	public class ORIONMessage : ICloneable
	{
		public class HEADER : ICloneable
		{
			//header length
			public const int Length = 36;
			/// <summary>
			/// Pack fills CRC, Len and PacketLen from the buffer it is given, and Unpack overwrites
			/// every field, so values set on these three before either call are not kept.
			/// </summary>
			public UInt32 CRC = 0;
			public UInt32 RandomNumber = 0;
			public UInt32 Len = 0;
			public UInt32 ClientType = 0;
			public UInt32 Counter = 0;
			public UInt32 IPAddress = 0;
			public UInt32 Reserv = 0;
			public UInt32 PacketLen = 0;
			public UInt32 PacketType = 0;

			//pack header
			public bool Pack(byte[] buff)
			{
				//header lenght test
				if (buff != null && buff.Length >= ORIONMessage.HEADER.Length)
				{
					//pack header data fields to byte buffer
					//bytes 4-7, ID
					ORIONMessage.SYS.UintToBytes(this.RandomNumber, buff, 4);
					//bytes 8-11, Len
					this.Len = (uint)buff.Length;
					// Len is always the whole buffer size, header included, so a 44-byte
					// PART_STATE buffer stores 44 here.
					ORIONMessage.SYS.UintToBytes(this.Len, buff, 8);
					//bytes 12-15, Client Type
					ORIONMessage.SYS.UintToBytes(ClientType, buff, 12);
					//bytes 16-19, Packet Counter
					ORIONMessage.SYS.UintToBytes(Counter, buff, 16);
					//bytes 20-23, User IP-Address
					ORIONMessage.SYS.UintToBytes(IPAddress, buff, 20);
					//bytes 24-27, Reserved
					ORIONMessage.SYS.UintToBytes(Reserv, buff, 24);
					//bytes 28-31, Packet Length
					this.PacketLen = (uint)(buff.Length - HEADER.Length);
					// PacketLen is the body size after the 36 header bytes, e.g. 44 - 36 = 8. All
					// fields must be written before the checksum below, because it covers byte 4
					// to the end. Bytes 0-3 hold the checksum itself and are left out of it.
					ORIONMessage.SYS.UintToBytes(this.PacketLen, buff, 28);
					//bytes 32-35, Message type
					ORIONMessage.SYS.UintToBytes(PacketType, buff, 32);
					//Calc CRC from byte 4 to end of buffer
					this.CRC = ORIONMessage.SYS.GetCRC(buff, 4);
					//bytes 0-3, CRC
					ORIONMessage.SYS.UintToBytes(this.CRC, buff, 0);
					// Returns false without touching the buffer when it is null or shorter than 36
					// bytes.
					return true;
				}
				return false;
			}

			//unpack header
			public bool Unpack(byte[] buff)
			{
				//test header length
				if (buff != null && buff.Length >= ORIONMessage.HEADER.Length)
				{
					//unpack header data fields from byte buffer
					//bytes 0-3, CRC
					this.CRC = ORIONMessage.SYS.UintFromBytes(buff, 0);
					//bytes 4-7, ID
					this.RandomNumber = ORIONMessage.SYS.UintFromBytes(buff, 4);
					//bytes 8-11, Len
					this.Len = ORIONMessage.SYS.UintFromBytes(buff, 8);
					//bytes 12-15, Client Type
					this.ClientType = ORIONMessage.SYS.UintFromBytes(buff, 12);
					//bytes 16-19, Packet Counter
					this.Counter = ORIONMessage.SYS.UintFromBytes(buff, 16);
					//bytes 20-23, User IP-Address
					this.IPAddress = ORIONMessage.SYS.UintFromBytes(buff, 20);
					//bytes 24-27, Reserved
					this.Reserv = ORIONMessage.SYS.UintFromBytes(buff, 24);
					//bytes 28-31, Packet Length
					this.PacketLen = ORIONMessage.SYS.UintFromBytes(buff, 28);
					//bytes 32-35, Message type
					this.PacketType = ORIONMessage.SYS.UintFromBytes(buff, 32);
					//Check Len and PacketLen fields
					if (this.Len == (uint)buff.Length && this.PacketLen == (uint)buff.Length - HEADER.Length)
					{
						//Check CRC
						if (this.CRC == ORIONMessage.SYS.GetCRC(buff, 4))
							return true;
					}
				}
				// Reached for a null or short buffer, for a Len that differs from the buffer size,
				// for a PacketLen that is not size minus 36, or for a checksum mismatch. In the
				// last three cases the fields above already hold the buffer's values.
				return false;
			}

			public object Clone()
			{
				// The fields are all value types, so a memberwise copy is independent of the
				// source.
				return this.MemberwiseClone();
			}
		}

		//message types
		public enum TYPE : uint
		{
			/// <summary>
			/// Pack and Unpack each switch on these values, and the value travels in the header's
			/// PacketType. A number not listed here makes both methods return false.
			/// </summary>
			ALARM = 1,
			EVENT = 2,
			PARTS_LIST = 3,
			ZONES_LIST = 4,
			PART_STATE = 5,
			PART_P_STATE = 6,
			ZONE_STATE = 7,
			KEY_ANSWER = 8,
			SERVER_ANSWER = 9,
			ELEMENT_STATE = 10,
			TIME_ANSWER = 11,
			CLIENT_ACK = 64,
			PARTS_REQUEST = 65,
			PART_CONTROL = 66,
			ZONE_CONTROL = 67,
			TIME_REQUEST = 68,
			SECURITY_KEY = 69,
			SERVER_REQUEST = 70,
			GUARDIAN_INFO = 71
		}

		//part control commands enum
		public enum PARTCONTROL : uint
		{
			ARM = 1029,
			DISARM = 1030
		}

		//part state enum
		public enum PARTSTATE : uint
		{
			NOT_FOUND = 0x1,
			ARM = 0x2,
			DISARM = 0x3,
			NOT_ARMED = 0x4,
			GUARD_ALARM = 0x5,
			FIRE_ALARM = 0x7,
			FAILURE = 0x9
		}

		//zone control commands enum
		public enum ZONECONTROL : uint
		{
			ARM = 1029,
			DISARM = 1030
		}

		//zone state enum
		public enum ZONESTATE : uint
		{
			ARM = 0x1,
			DISARM = 0x2,
			GUARD_ALARM = 0x3,
			FAILURE = 0x4,
			UNDEFINED = 0x5,
			FIRE_ALARM = 0x7,
			ALARM = 0x8,
			NOT_FOUND = 0x9
		}

		//message type
		public TYPE Type;

		//message header
		public HEADER Header = new ORIONMessage.HEADER();

		//content raw data
		public byte[] Content = null;

		//message timestamp
		public DateTime TimeStamp = DateTime.Now;

		//message params
		public Hashtable Params = new Hashtable();

		//constructor from message type
		public ORIONMessage(TYPE _type)
		{
			// Content stays null until Pack builds it.
			Type = _type;
		}

		//constructor from message raw byte data
		public ORIONMessage(byte[] _content)
		{
			// Unpack reads this buffer as it stands, header included.
			Content = _content;
		}

		//constructor from message raw byte data
		//from given offset and counnt
		public ORIONMessage(byte[] _content, int _offset, int _count)
		{
			// When the requested range does not fit in the source array, Content stays null and a
			// later Unpack returns false. Otherwise the bytes are copied, so later changes to the
			// source do not reach this message.
			if (_content != null)
				if (_content.Length >= _offset+_count)
				{
					//create buffer
					Content = new byte[_count];
					//copy data
					for(int i=0; i<_count; i++)
						Content[i] = _content[_offset+i];
				}
		}

		//set message param
		public void Set(string _key, object _value)
		{
			// Setting an existing key replaces its value. A null key makes the Hashtable throw,
			// which is caught here, so nothing is stored.
			try
			{
				Params[_key] = _value;
			}
			catch (Exception) { }
		}

		//get message param
		//return "" if param not found
		public object Get(string _key)
		{
			// Missing keys and null keys (ContainsKey throws on null) both yield the empty string,
			// not null. Callers such as PackString rely on this to call ToString safely.
			try
			{
				if (Params.ContainsKey(_key))
					return Params[_key];
				else
					return "";
			}
			catch (Exception)
			{
				return "";
			}
		}

		//clone message
		public object Clone()
		{
			// MemberwiseClone copies Type and TimeStamp. The three reference fields are then
			// replaced with copies so that changing the clone's header, table or buffer leaves
			// this message alone. Hashtable.Clone is shallow, so the param values themselves are
			// shared.
			ORIONMessage m = (ORIONMessage)this.MemberwiseClone();
			//clone header
			m.Header = (HEADER)this.Header.Clone();
			//clone params
			m.Params = (Hashtable)this.Params.Clone();
			//clone raw content
			m.Content = this.Content != null ? (byte[])this.Content.Clone() : null;
			return m;
		}

		/// <summary>
		/// Each call allocates a fresh, zeroed Content. Any param missing from Params therefore
		/// comes out as zero bytes for a number and as empty zero padding for text.
		/// </summary>
		public bool Pack()
		{
			// Every known type gets a buffer of its fixed size, its body written from Params at
			// the offsets Unpack reads, and a packed header; an unknown type returns false.
			bool ret = false;
			bool known = true;
			// Set before the switch so that Header.Pack writes the type into bytes 32-35. This
			// also happens when the type is unknown.
			Header.PacketType = (uint)Type;
			switch(Type)
			{
				case ORIONMessage.TYPE.ALARM:
					Content = new byte[188];
					PackString("AlarmText", 36, 32);
					PackUint("Part", 68);
					PackUint("PartState", 72);
					PackString("PartName", 76, 28);
					PackString("ZoneName", 104, 28);
					PackString("OrganName", 132, 28);
					PackUint("Time1", 160);
					PackUint("Time2", 164);
					PackUint("Address", 168);
					PackUint("ObjectCode", 172);
					PackUint("PlaneCode", 176);
					PackUint("PlanePartCode", 180);
					PackUint("PlaneZoneCode", 184);
					break;
				case ORIONMessage.TYPE.EVENT:
					Content = new byte[128];
					PackUint("Time1", 36);
					PackUint("Time2", 40);
					PackUint("Color", 44);
					PackString("EventText", 48, 80);
					break;
				case ORIONMessage.TYPE.PARTS_LIST:
					Content = new byte[68];
					PackUint("Part", 36);
					PackString("PartName", 40, 28);
					break;
				case ORIONMessage.TYPE.ZONES_LIST:
					Content = new byte[72];
					PackUint("Zone", 36);
					PackUint("Part", 40);
					PackString("ZoneName", 44, 28);
					break;
				case ORIONMessage.TYPE.PART_STATE:
					Content = new byte[44];
					PackUint("Part", 36);
					PackUint("PartState", 40);
					break;
				case ORIONMessage.TYPE.PART_P_STATE:
					Content = new byte[52];
					PackUint("Part", 36);
					PackUint("PlaneCode", 40);
					PackUint("PlanePartCode", 44);
					PackUint("PlanePartState", 48);
					break;
				case ORIONMessage.TYPE.ZONE_STATE:
					Content = new byte[52];
					// Address1 and Address2 are the two low bytes of the address word.
					ORIONMessage.SYS.UintToBytes(((UintParam("Address1") & 0xFF) << 8) | (UintParam("Address2") & 0xFF), Content, 36);
					PackUint("PlaneCode", 40);
					PackUint("PlaneZoneCode", 44);
					PackUint("PlaneZoneState", 48);
					break;
				case ORIONMessage.TYPE.KEY_ANSWER:
				case ORIONMessage.TYPE.SERVER_ANSWER:
					Content = new byte[56];
					// Writes Reserv0..Reserv4 at offsets 36, 40, 44, 48 and 52. The last one fills
					// bytes 52-55, exactly the end of the 56-byte buffer.
					for (int i = 0; i < 5; i++)
						PackUint("Reserv" + i, 36 + 4 * i);
					break;
				case ORIONMessage.TYPE.ELEMENT_STATE:
					Content = new byte[56];
					PackUint("ElementType", 36);
					PackUint("ElementId", 40);
					PackUint("PlaneCode", 44);
					PackUint("PlaneElementCode", 48);
					PackUint("PlaneElementState", 52);
					break;
				case ORIONMessage.TYPE.TIME_ANSWER:
					Content = new byte[44];
					PackUint("Time1", 36);
					PackUint("Time2", 40);
					break;
				case ORIONMessage.TYPE.CLIENT_ACK:
				case ORIONMessage.TYPE.PARTS_REQUEST:
				case ORIONMessage.TYPE.TIME_REQUEST:
				case ORIONMessage.TYPE.SERVER_REQUEST:
					// These types have no body, so the buffer is only the 36 header bytes and
					// PacketLen becomes 0.
					Content = new byte[HEADER.Length];
					break;
				case ORIONMessage.TYPE.PART_CONTROL:
					Content = new byte[52];
					PackUint("Time1", 36);
					PackUint("Time2", 40);
					PackUint("Part", 44);
					PackUint("Command", 48);
					break;
				case ORIONMessage.TYPE.ZONE_CONTROL:
					Content = new byte[52];
					PackUint("Time1", 36);
					PackUint("Time2", 40);
					PackUint("Zone", 44);
					PackUint("Command", 48);
					break;
				case ORIONMessage.TYPE.SECURITY_KEY:
					Content = new byte[40];
					PackUint("SecurityKey", 36);
					break;
				case ORIONMessage.TYPE.GUARDIAN_INFO:
					Content = new byte[120];
					PackString("LastName", 36, 28);
					PackString("FirstName", 64, 28);
					PackString("MiddleName", 92, 28);
					break;
				default:
					known = false;
					break;
			}
			// Every size allocated above is at least 36, so for a known type the header step
			// always fits.
			if (known && Header.Pack(Content))
				ret = true;
			return ret;
		}

		//number param as uint, 0 when missing
		private uint UintParam(string _key)
		{
			try
			{
				// A missing key gives "", which Convert rejects. Values that are not numeric or
				// are out of range for uint also throw. All of these end up as 0.
				return Convert.ToUInt32(Get(_key));
			}
			catch (Exception)
			{
				return 0;
			}
		}

		//write number param at offset in Content
		private void PackUint(string _key, int _offset)
		{
			// Content must already be allocated. An offset that does not leave 4 bytes is skipped
			// by UintToBytes.
			ORIONMessage.SYS.UintToBytes(UintParam(_key), Content, _offset);
		}

		//write text param at offset in Content
		private void PackString(string _key, int _offset, int _count)
		{
			// A missing param gives "", so nothing is written and the zeroed bytes stay as
			// padding.
			ORIONMessage.SYS.StringToBytes(Get(_key).ToString(), Content, _offset, _count);
		}

		//unpack content raw data
		public bool Unpack()
		{
			
			//unpack header
			if (Header.Unpack(Content))
			{
				// Type is taken from the header before the body length is checked, so it changes
				// even when Unpack later returns false.
				Type = (TYPE)Header.PacketType;
				
				switch(Type)
				{
					case ORIONMessage.TYPE.ALARM:
						// The length must equal exactly the size Pack allocates for this type.
						// Params.Add throws if a key is already present, so Params is expected not
						// to hold these keys yet.
						if (Content.Length == 188)
						{
							this.Params.Add("AlarmText", ORIONMessage.SYS.StringFromBytes(Content, 36, 32));
							this.Params.Add("Part", ORIONMessage.SYS.UintFromBytes(Content, 68));
							this.Params.Add("PartState", ORIONMessage.SYS.UintFromBytes(Content, 72));
							this.Params.Add("PartName", ORIONMessage.SYS.StringFromBytes(Content, 76, 28));
							this.Params.Add("ZoneName", ORIONMessage.SYS.StringFromBytes(Content, 104, 28));
							this.Params.Add("OrganName", ORIONMessage.SYS.StringFromBytes(Content, 132, 28));
							this.Params.Add("Time1", ORIONMessage.SYS.UintFromBytes(Content, 160));
							this.Params.Add("Time2", ORIONMessage.SYS.UintFromBytes(Content, 164));
							this.Params.Add("Address", ORIONMessage.SYS.UintFromBytes(Content, 168));
							this.Params.Add("ObjectCode", ORIONMessage.SYS.UintFromBytes(Content, 172));
							this.Params.Add("PlaneCode", ORIONMessage.SYS.UintFromBytes(Content, 176));
							this.Params.Add("PlanePartCode", ORIONMessage.SYS.UintFromBytes(Content, 180));
							this.Params.Add("PlaneZoneCode", ORIONMessage.SYS.UintFromBytes(Content, 184));
							return true;
						}
						break;

					case ORIONMessage.TYPE.EVENT:
						if (Content.Length == 128)
						{
							this.Params.Add("Time1", ORIONMessage.SYS.UintFromBytes(Content, 36));
							this.Params.Add("Time2", ORIONMessage.SYS.UintFromBytes(Content, 40));
							this.Params.Add("Color", ORIONMessage.SYS.UintFromBytes(Content, 44));
							this.Params.Add("EventText", ORIONMessage.SYS.StringFromBytes(Content, 48, 80));
							return true;
						}
						break;

					case ORIONMessage.TYPE.PARTS_LIST:
						if (Content.Length == 68)
						{
							this.Params.Add("Part", ORIONMessage.SYS.UintFromBytes(Content, 36));
							this.Params.Add("PartName", ORIONMessage.SYS.StringFromBytes(Content, 40, 28));
							return true;
						}
						break;

					case ORIONMessage.TYPE.ZONES_LIST:
						if (Content.Length == 72)
						{
							this.Params.Add("Zone", ORIONMessage.SYS.UintFromBytes(Content, 36));
							this.Params.Add("Part", ORIONMessage.SYS.UintFromBytes(Content, 40));
							this.Params.Add("ZoneName", ORIONMessage.SYS.StringFromBytes(Content, 44, 28));
							return true;
						}
						break;

					case ORIONMessage.TYPE.PART_STATE:
						if (Content.Length == 44)
						{
							this.Params.Add("Part", ORIONMessage.SYS.UintFromBytes(Content, 36));
							this.Params.Add("PartState", ORIONMessage.SYS.UintFromBytes(Content, 40));
							return true;
						}
						break;

					case ORIONMessage.TYPE.PART_P_STATE:
						if (Content.Length == 52)
						{
							this.Params.Add("Part", ORIONMessage.SYS.UintFromBytes(Content, 36));
							this.Params.Add("PlaneCode", ORIONMessage.SYS.UintFromBytes(Content, 40));
							this.Params.Add("PlanePartCode", ORIONMessage.SYS.UintFromBytes(Content, 44));
							this.Params.Add("PlanePartState", ORIONMessage.SYS.UintFromBytes(Content, 48));
							return true;
						}
						break;

					case ORIONMessage.TYPE.ZONE_STATE:
						if (Content.Length == 52)
						{
							uint _address = ORIONMessage.SYS.UintFromBytes(Content, 36);
							// Reverses Pack's packing. A word of 0x1234 gives Address1 = 0x12 and
							// Address2 = 0x34, and any bits above the low 16 are dropped.
							Params.Add("Address1", (_address >> 8) & 0xFF);
							Params.Add("Address2", _address & 0xFF);
							Params.Add("PlaneCode", ORIONMessage.SYS.UintFromBytes(Content, 40));
							Params.Add("PlaneZoneCode", ORIONMessage.SYS.UintFromBytes(Content, 44));
							Params.Add("PlaneZoneState", ORIONMessage.SYS.UintFromBytes(Content, 48));
							return true;
						}
						break;

					case ORIONMessage.TYPE.KEY_ANSWER:
						if (Content.Length == 56)
						{
							Params.Add("Reserv0", ORIONMessage.SYS.UintFromBytes(Content, 36));
							Params.Add("Reserv1", ORIONMessage.SYS.UintFromBytes(Content, 40));
							Params.Add("Reserv2", ORIONMessage.SYS.UintFromBytes(Content, 44));
							Params.Add("Reserv3", ORIONMessage.SYS.UintFromBytes(Content, 48));
							Params.Add("Reserv4", ORIONMessage.SYS.UintFromBytes(Content, 52));
							return true;
						}
						break;

					case ORIONMessage.TYPE.SERVER_ANSWER:
						if (Content.Length == 56)
						{
							Params.Add("Reserv0", ORIONMessage.SYS.UintFromBytes(Content, 36));
							Params.Add("Reserv1", ORIONMessage.SYS.UintFromBytes(Content, 40));
							Params.Add("Reserv2", ORIONMessage.SYS.UintFromBytes(Content, 44));
							Params.Add("Reserv3", ORIONMessage.SYS.UintFromBytes(Content, 48));
							Params.Add("Reserv4", ORIONMessage.SYS.UintFromBytes(Content, 52));
							return true;
						}
						break;

					case ORIONMessage.TYPE.ELEMENT_STATE:
						if (Content.Length == 56)
						{
							this.Params.Add("ElementType", ORIONMessage.SYS.UintFromBytes(Content, 36));
							this.Params.Add("ElementId", ORIONMessage.SYS.UintFromBytes(Content, 40));
							this.Params.Add("PlaneCode", ORIONMessage.SYS.UintFromBytes(Content, 44));
							this.Params.Add("PlaneElementCode", ORIONMessage.SYS.UintFromBytes(Content, 48));
							this.Params.Add("PlaneElementState", ORIONMessage.SYS.UintFromBytes(Content, 52));
							return true;
						}
						break;

					case ORIONMessage.TYPE.TIME_ANSWER:
						if (Content.Length == 44)
						{
							this.Params.Add("Time1", ORIONMessage.SYS.UintFromBytes(Content, 36));
							this.Params.Add("Time2", ORIONMessage.SYS.UintFromBytes(Content, 40));
							return true;
						}
						break;

					// The header-only types succeed with no params added, provided no body follows
					// the header.
					case ORIONMessage.TYPE.CLIENT_ACK:
						if (Content.Length == HEADER.Length)
						{

							return true;
						}
						break;

					case ORIONMessage.TYPE.PARTS_REQUEST:
						if (Content.Length == HEADER.Length)
						{

							return true;
						}
						break;

					case ORIONMessage.TYPE.PART_CONTROL:
						if (Content.Length == 52)
						{
							this.Params.Add("Time1", ORIONMessage.SYS.UintFromBytes(Content, 36));
							this.Params.Add("Time2", ORIONMessage.SYS.UintFromBytes(Content, 40));
							this.Params.Add("Part", ORIONMessage.SYS.UintFromBytes(Content, 44));
							this.Params.Add("Command", ORIONMessage.SYS.UintFromBytes(Content, 48));
							return true;
						}
						break;
                    
					case ORIONMessage.TYPE.ZONE_CONTROL:
						if (Content.Length == 52)
						{
							this.Params.Add("Time1", ORIONMessage.SYS.UintFromBytes(Content, 36));
							this.Params.Add("Time2", ORIONMessage.SYS.UintFromBytes(Content, 40));
							this.Params.Add("Zone", ORIONMessage.SYS.UintFromBytes(Content, 44));
							this.Params.Add("Command", ORIONMessage.SYS.UintFromBytes(Content, 48));
							return true;
						}
						break;

					case ORIONMessage.TYPE.TIME_REQUEST:
						if (Content.Length == HEADER.Length)
						{

							return true;
						}
						break;

					case ORIONMessage.TYPE.SECURITY_KEY:
						if (Content.Length == 40)
						{
							this.Params.Add("SecurityKey", ORIONMessage.SYS.UintFromBytes(Content, 36));
							return true;
						}
						break;

					case ORIONMessage.TYPE.SERVER_REQUEST:
						if (Content.Length == HEADER.Length)
						{

							return true;
						}
						break;

					case ORIONMessage.TYPE.GUARDIAN_INFO:
						if (Content.Length == 120)
						{
							this.Params.Add("LastName", ORIONMessage.SYS.StringFromBytes(Content, 36, 28));
							this.Params.Add("FirstName", ORIONMessage.SYS.StringFromBytes(Content, 64, 28));
							this.Params.Add("MiddleName", ORIONMessage.SYS.StringFromBytes(Content, 92, 28));
							return true;
						}
						break;
					// A PacketType with no case here leaves Params unchanged and returns false.
					default:
						break;
				}
			}
			return false;
		}
		
		//byte buffer helpers
		public static class SYS
		{
			//write int at offset in byte buffer
			public static void UintToBytes(UInt32 _uint, byte[] _bytes, int _offset)
			{
				// A write that would run past the end is silently skipped, so the buffer keeps its
				// old bytes.
				if (_offset+4 > _bytes.Length)
					return;
				// Little-endian order: 0x12345678 becomes bytes 78 56 34 12.
				_bytes[_offset+0] = (byte)(_uint & 0xFF);
				_bytes[_offset+1] = (byte)((_uint >> 8) & 0xFF);
				_bytes[_offset+2] = (byte)((_uint >> 16) & 0xFF);
				_bytes[_offset+3] = (byte)((_uint >> 24) & 0xFF);
			}

			//read int from offset in byte buffer
			public static UInt32 UintFromBytes(byte[] _bytes, int _offset)
			{
				uint _uint = 0;
				// Too few bytes left gives 0, which cannot be told apart from a stored zero.
				if (_offset+4 > _bytes.Length)
					return _uint;
				// Bytes 78 56 34 12 read back as 0x12345678.
				_uint = _bytes[_offset];
				_uint |= (uint)_bytes[_offset + 1] << 8;
				_uint |= (uint)_bytes[_offset + 2] << 16;
				_uint |= (uint)_bytes[_offset + 3] << 24;

				return _uint;
			}

			//read string from offset in byte buffer
			//and strip trailing '\0' chars
			public static string StringFromBytes(byte[] _bytes, int _offset, int _count)
			{
				string ret = "";
				if (_offset + _count > _bytes.Length)
					return ret;
				// Decodes with the process's default encoding, the same one StringToBytes writes
				// with. Trailing NUL padding is then trimmed, so a field that is all zeros reads
				// as "".
				string s = System.Text.Encoding.Default.GetString(_bytes, _offset, _count);
				ret = s.TrimEnd(new char[]{'\0'});
				return ret;
			}

			//write string to offset in byte buffer
			public static void StringToBytes(string _str, byte[] _bytes, int _offset, int _count)
			{
				// Text longer than the field is cut to _count characters. Shorter text leaves the
				// rest of the field as it was, which is zeros in a fresh Pack buffer.
				int len = (_str.Length > _count)? _count: _str.Length;
				if (_offset+len > _bytes.Length)
					return;
				System.Text.Encoding.Default.GetBytes(_str, 0, len, _bytes, _offset);
			}

			//GetCRC function
			public static uint GetCRC(byte[] buff, int offset)
			{
				// XORs each byte into one of four byte lanes in turn. With offset 4, bytes 01 02
				// 03 04 give 0x04030201, and a fifth byte 0x10 wraps to the low lane, giving
				// 0x04030211.
				uint crc = 0;
				int j = 0;
				for (int i=offset; i<buff.Length; i++)
				{
					crc ^= (uint)buff[i] << (j*8);
					j++;
					j &= 0x3;
				}
				return crc;
			}
		}
	}
}
