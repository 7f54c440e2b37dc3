/*
 * Finds XML request frames in a received byte buffer, turns event calls into message fields, and
 * supplies a fixed HTTP acknowledgement. The static constructor encodes the start marker "<?xml "
 * and the end marker "</methodCall>" into bytes with Encoding.Default. GetFrameInfo locates a
 * frame through GetPacketStartIndex and GetPacketEndIndex, both built on IndexOf. Unpack parses
 * whatever bytes are in Message.Content, so the frame must be placed there first. Pack only
 * answers acknowledgement messages.
 */
namespace Orion {

	using System;
	using System.Text;
	using System.Xml;

	public static class ORIONPROMessagePacker {

		public static string[] PacketsStarts = new string[] { "<?xml " };
		public static byte[][] BytePacketsStarts = null;
		public static string[] PacketsEnds = new string[] { "</methodCall>" };
		public static byte[][] BytePacketsEnds = null;
		public static string ResponsePacketStr = "";
		public static byte[] ResponsePacketBytes = null;

		static ORIONPROMessagePacker() {
			BytePacketsStarts = new byte[PacketsStarts.Length][];
			for (int i = 0; i < PacketsStarts.Length; i++)
				BytePacketsStarts[i] = Encoding.Default.GetBytes(PacketsStarts[i]);

			BytePacketsEnds = new byte[PacketsEnds.Length][];
			for (int i = 0; i < PacketsEnds.Length; i++)
				BytePacketsEnds[i] = Encoding.Default.GetBytes(PacketsEnds[i]);

			ResponsePacketStr = "<?xml version=\"1.0\" encoding=\"Windows-1251\" ?><methodResponse><params><param><value><boolean>true</boolean></value></param></params></methodResponse>";
			// Builds a complete HTTP 200 reply that asks the peer to close the connection.
			// Content-Length is taken from the body's character count.
			ResponsePacketBytes = Encoding.Default.GetBytes("HTTP/1.1 200 OK\r\nConnection: close\r\nContent-Length: " + ResponsePacketStr.Length.ToString() + "\r\nContent-Type: text/xml\r\nServer: oko\r\n\r\n" + ResponsePacketStr);

		}

		public enum FrameType {
			Bad = -1,
			Partial = 0,
			Good = 1
		}

		/// <summary>
		/// Defaults describe a Bad frame with no position, which GetFrameInfo returns when no start
		/// marker is found.
		/// </summary>
		public class FrameInfo {
			public FrameType FrameType = FrameType.Bad;
			public int Offset = -1;
			public int Count = -1;
		}

		/// <summary>
		/// Example: with offset 10 and size 100, a start marker at 20 and an end marker finishing
		/// at 70 give Good, Offset 20, Count 50, end marker included. With no end marker the result
		/// is Partial, Offset 20, Count 110 - 20 = 90, covering the bytes through the window end.
		/// </summary>
		public static FrameInfo GetFrameInfo(byte[] src, int offset, int size) {
			FrameInfo frame = new FrameInfo();
			int start_index = GetPacketStartIndex(src, offset, size);
			if (start_index >= 0) {
				// Searches from the start marker to the window end; start_index is absolute, so the
				// window end is offset + size.
				int stop_index = GetPacketEndIndex(src, start_index, offset + size - start_index);
				if (stop_index >= 0) {
					frame.FrameType = FrameType.Good;
					frame.Offset = start_index;
					frame.Count = stop_index - start_index;
				}
				else {
					frame.FrameType = FrameType.Partial;
					frame.Offset = start_index;
					frame.Count = offset + size - start_index;
				}
			}
			return frame;
		}

		/// <summary>
		/// Any other message type returns false and leaves the message unchanged.
		/// </summary>
		public static bool Pack(Message _msg) {
			#region For oko come back response
			switch (_msg.Type) {
				case "ACKNOWLEDGE_ARM_ORION":
					_msg.Text = ResponsePacketStr;
					_msg.Content = ResponsePacketBytes;
					return true;
			}
			#endregion
			return false;
		}

		/// <summary>
		/// Returns true only for a parsed document whose first methodCall element's first child
		/// reads ONRSEVENT. A parse error or a missing node throws inside the try and yields false.
		/// Text is set even when the result is false.
		/// </summary>
		public static bool Unpack(Message _msg, bool _debug) {
			try {
				string sDebug = "";
				_msg.Text = Encoding.Default.GetString(_msg.Content);
				XmlDocument doc = new XmlDocument();
				// Stops the parser from fetching external resources that the document references.
				doc.XmlResolver = null;
				doc.LoadXml(_msg.Text);
				XmlNodeList nodes = doc.GetElementsByTagName("methodCall");
				if (nodes[0].ChildNodes[0].InnerText == "ONRSEVENT") {
					_msg.Type = "MESSAGE_ARM_ORION";
					_msg.TimeStamp = DateTime.Now;
					// Each member's first child holds the field name and its second child holds
					// the value. Names not listed below are ignored.
					nodes = doc.GetElementsByTagName("member");
					foreach (XmlNode node in nodes) {
						switch (node.ChildNodes[0].InnerText) {
							// TimeStamp comes from the local clock set above, not from this
							// member.
							case "DATETIME":
								break;
							case "ADDRELEMENT":
								_msg.Set("ADDRELEMENT", node.ChildNodes[1].InnerText);
								if (_debug)
									sDebug += ", ADDRELEMENT=" + node.ChildNodes[1].InnerText;
								break;
							case "ADDRDEVICE":
								_msg.Set("ADDRDEVICE", node.ChildNodes[1].InnerText);
								if (_debug)
									sDebug += ", ADDRDEVICE=" + node.ChildNodes[1].InnerText;
								break;
							case "ADDRPORT":
								_msg.Set("ADDRPORT", node.ChildNodes[1].InnerText);
								if (_debug)
									sDebug += ", ADDRPORT=" + node.ChildNodes[1].InnerText;
								break;
							case "ADDRPULT":
								_msg.Set("ADDRPULT", node.ChildNodes[1].InnerText);
								if (_debug)
									sDebug += ", ADDRPULT=" + node.ChildNodes[1].InnerText;
								break;
							case "TYPE":
								_msg.Set("TYPE", node.ChildNodes[1].InnerText);
								if (_debug)
									sDebug += ", TYPE=" + node.ChildNodes[1].InnerText;
								break;
							case "NAMETYPE":
								_msg.Set("NAMETYPE", node.ChildNodes[1].InnerText);
								if (_debug)
									sDebug += ", NAMETYPE=" + node.ChildNodes[1].InnerText;
								break;
							case "EVENT":
								_msg.Set("EVENT", node.ChildNodes[1].InnerText);
								if (_debug)
									sDebug += ", EVENT=" + node.ChildNodes[1].InnerText;
								break;
							case "NAMEEVENT":
								_msg.Set("NAMEEVENT", node.ChildNodes[1].InnerText);
								if (_debug)
									sDebug += ", NAMEEVENT=" + node.ChildNodes[1].InnerText;
								break;
							case "NAMETYPEEVENT":
								_msg.Set("NAMETYPEEVENT", node.ChildNodes[1].InnerText);
								if (_debug)
									sDebug += ", NAMETYPEEVENT=" + node.ChildNodes[1].InnerText;
								break;
							case "INDEXOBJECT":
								_msg.Set("INDEXOBJECT", node.ChildNodes[1].InnerText);
								if (_debug)
									sDebug += ", INDEXOBJECT=" + node.ChildNodes[1].InnerText;
								break;
							case "IDPERSON":
								_msg.Set("IDPERSON", node.ChildNodes[1].InnerText);
								if (_debug)
									sDebug += ", IDPERSON=" + node.ChildNodes[1].InnerText;
								break;
							case "ZONEACCESS":
								_msg.Set("ZONEACCESS", node.ChildNodes[1].InnerText);
								if (_debug)
									sDebug += ", ZONEACCESS=" + node.ChildNodes[1].InnerText;
								break;
							default:
								break;
						}
					}
					if (_debug) {
						// Each pair was prefixed with ", ", so this drops the leading separator:
						// ", TYPE=5, EVENT=7" becomes "TYPE=5, EVENT=7". If no fields were
						// matched, DEBUG is an empty string.
						if (sDebug.Length >= 2)
							sDebug = sDebug.Remove(0, 2);
						_msg.Set("DEBUG", sDebug);
					}
					return true;
				}
			}
			catch (Exception) {
			}
			return false;
		}

		/// <summary>
		/// Returns the absolute index of the first marker, in array order, that occurs anywhere in
		/// the window. An earlier position of a later marker does not win.
		/// </summary>
		public static int GetPacketStartIndex(byte[] buffer, int offset, int size) {
			for (int i = 0; i < BytePacketsStarts.Length; i++) {
				int result = IndexOf(buffer, offset, size, BytePacketsStarts[i]);
				if (result >= 0)
					return result;
			}
			return -1;
		}
		/// <summary>
		/// Returns the absolute index just past the marker, an exclusive end, so GetFrameInfo can
		/// subtract to get a count.
		/// </summary>
		public static int GetPacketEndIndex(byte[] buffer, int offset, int size) {
			for (int i = 0; i < BytePacketsEnds.Length; i++) {
				int result = IndexOf(buffer, offset, size, BytePacketsEnds[i]);
				if (result >= 0)
					return result + BytePacketsEnds[i].Length;
			}
			return -1;
		}
		/// <summary>
		/// Scans byte by byte and reports only matches that lie wholly inside the window. The
		/// window is clipped to the array's length. An empty pattern returns -1. For example,
		/// "&lt;?x" at the window's end is not a match.
		/// </summary>
		public static int IndexOf(byte[] _data, int _offset, int _count, byte[] _find_data) {
			int index = _offset, maxIndex = _offset + _count, find_len = _find_data.Length;
			if (maxIndex > _data.Length)
				maxIndex = _data.Length;
			if (find_len == 0)
				return -1;
			byte b = _find_data[0];
			while (index < maxIndex) {
				if (_data[index] == b) {
					int j = index + 1, i = 1;
					while (i < find_len && j < maxIndex) {
						if (_data[j] != _find_data[i]) break;
						j++;
						i++;
					}
					if (i == find_len)
						return index;
				}
				index++;
			}
			return -1;
		}

	}
}
