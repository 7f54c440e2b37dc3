/*
 * Turns Orion event messages into fixed-width 80-column text table rows, and wraps a serial port
 * that the bytes can be written to. ToC2000PRN sorts an event's text fields into one of five
 * layouts, looks up the event's 16-character label, and fills the columns of a blank row. Through
 * AddHeader it puts the table header in front of the first row and then again after each run of
 * rows. ToBytes encodes a row as code page 866. COMPort holds at most one SerialPort at a time:
 * Open creates and configures it, the read and write methods use it, and Close disposes it so Open
 * can run again.
 */
using System;
using Dalvatec.Util;
using System.IO.Ports;
using System.Text;
using System.Reflection;

namespace Orion
{
	/// <summary>
	/// Has no state except RowCounter, so one instance keeps one header cycle for all the rows it
	/// formats.
	/// </summary>
	public class C2000PRN : IC2000PRN
	{
		/// <summary>
		/// Pairs a 16-character table label with the exact event text that the incoming message
		/// carries, so GetC2000Text can translate one into the other.
		/// </summary>
		private class MsgV12x
		{
			public string TextC2000 = "";
			public string TextARM = "";

			public MsgV12x(string _textC2000, string _textARM)
			{
				this.TextC2000 = _textC2000;
				this.TextARM = _textARM;
			}
		}

		//|------------------------------------------------------------------------------|
		//| Дата   Время |   Событие      |Прибор |Раздел (№ и название)|  Пользователь  |
		//|------------------------------------------------------------------------------|
		//|              |                |       |    |                |                |
		//|--------------|----------------|-------|----|----------------|----------------|

		public const string HeaderLines = "|------------------------------------------------------------------------------|\r\n" +
										  "| Дата   Время |   Событие      |Прибор |Раздел (№ и название)|  Пользователь  |\r\n" +
										  "|------------------------------------------------------------------------------|\r\n";

		/// <summary>
		/// Blank row whose interior cells sit at columns 1–14, 16–31, 33–39, 41–44, 46–61 and
		/// 63–78, with '|' at 0, 15, 32, 40, 45, 62 and 79. Every start and width passed to
		/// ReplaceLeftAlign and ReplaceRightAlign below matches these cells.
		/// </summary>
		public const string TemplateLine = "|              |                |       |    |                |                |\r\n";
		
		/// <summary>
		/// Counts down the rows left before the next header is due. It starts at 0, so the first
		/// formatted row gets a header. Because it is public, setting it to 0 forces a header on
		/// the next row.
		/// </summary>
		public int RowCounter = 0;
		public const int MaxRowCounter = 50;

		/// <summary>
		/// Each label is padded or cut to exactly 16 characters to fill the Событие cell. Lookup
		/// matches the second string exactly, including case and spacing.
		/// </summary>
		private static MsgV12x[] MessagesV12x = new MsgV12x[]
		{
			new MsgV12x("ПОЖАР           ", "Тревога пожарного ШС"),
			new MsgV12x("ТРЕВОГА         ", "Тревога проникновения"),
			new MsgV12x("ТРЕВОГА ВХОДА   ", "Тревога входной зоны"),
			new MsgV12x("ТИХАЯ ТРЕВОГА   ", "Тихая тревога"),
			new MsgV12x("КОРОТКОЕ ЗАМЫКАН", "Короткое замыкание"),
			new MsgV12x("ОБРЫВ ШС        ", "Обрыв шлейфа"),
			new MsgV12x("ВОССТАНОВЛ. ШС  ", "Восст. снятого ШС"),
			new MsgV12x("ВОССТ. ЗОНЫ     ", "Восстановление внутренней зоны"),
			new MsgV12x("ВНИМАНИЕ        ", "Внимание! Опасность пожара"),
			new MsgV12x("ОТКЛЮЧЕН ШС     ", "Шлейф отключен"),
			new MsgV12x("ОШИБКА ПАРАМ. ШС", "Ошибка параметра ШС"),
			new MsgV12x("ВЗЯТ ШС         ", "Взятие зоны охраны"),
			new MsgV12x("СНЯТ ШС         ", "Cнятие ШС"),
			new MsgV12x("НЕВЗЯТИЕ        ", "Невзятие"),
			new MsgV12x("ЗАПРОС ВЗЯТИЯ   ", "Запрос на взятие"),
			new MsgV12x("ЗАПРОС СНЯТИЯ   ", "Запрос на снятие"),
			new MsgV12x("РАЗДЕЛ ВЗЯТ     ", "Взятие раздела"),
			new MsgV12x("РАЗДЕЛ СНЯТ     ", "Снятие раздела"),
			new MsgV12x("ПОТЕРЯН ПРИБОР  ", "Потерян контакт"),
			new MsgV12x("ОБНАРУЖЕН ПРИБОР", "Восстановлен контакт"),
			new MsgV12x("СБРОС ПРИБОРА   ", "Сброс сторожевого таймера"),
			new MsgV12x("ВЗЛОМ КОРПУСА   ", "Тревога взлома"),
			new MsgV12x("ВОССТ.КОРПУСА   ", "Восстановление зоны контроля взлома"),
			new MsgV12x("АВАРИЯ ПИТАНИЯ  ", "Неисправность источника питания"),
			new MsgV12x("ВОССТ. ПИТАНИЯ  ", "Восстановл. источника питания"),
			new MsgV12x("АВАРИЯ БАТАРЕИ  ", "Неисправность батареи"),
			new MsgV12x("ВОССТ.БАТАРЕИ   ", "Восстановление батареи"),
			new MsgV12x("ВОССТ. 220В     ", "Восстановление сети"),
			new MsgV12x("АВАРИЯ 220В     ", "Авария сети"),
			new MsgV12x("ВКЛЮЧЕНИЕ ПУЛЬТА", "Включение пульта С2000"),
			new MsgV12x("ПРОГРАММИРОВАНИЕ", "Локальное программирование"),
			new MsgV12x("ОБРЫВ ДПЛС      ", "Обрыв в ДПЛС"),
			new MsgV12x("КЗ ДПЛС         ", "Короткое замыкание ДПЛС"),
			new MsgV12x("ВОССТАНОВЛ.ДПЛС ", "Восстановление ДПЛС"),
			new MsgV12x("ОТКЛ.ВЕТВИ RS485", "Отключение ветви RS-485"),
			new MsgV12x("ВСТ. ВЕТВИ RS485", "Восстановление ветви RS-485"),
		};
			
		
		/// <summary>
		/// Type0 means the field layout is not recognised, and ToC2000PRN then returns an empty
		/// string. Types 1–5 each select one column-filling branch.
		/// </summary>
		private enum MsgV12Type
		{
			Type0 = 0, Type1 = 1, Type2 = 2, Type3 = 3, Type4 = 4, Type5 = 5,
		}


		
		public C2000PRN()
		{
		}


		/// <summary>
		/// Chooses a layout only from the field count and the shape of the fields. Type1 is tested
		/// first for counts 3 and 4, so an integer second field wins over Types 3, 4 and 5. A count
		/// other than 3, 4 or 5 always gives Type0.
		/// </summary>
		private MsgV12Type GetMsgV12xType(SStr data)
		{
			SStr addr, zone, device;
			switch (data.Count)
			{
			case 3:
				// Type1
				if (SStr.TestInt(data.GetField(1)))
					return MsgV12Type.Type1;
				// Type3
				addr = SStr.GetFields(data.GetField(1), SStr.group_A9);
				// Type3 needs the second field to split into exactly two integers and to contain
				// '/'.
				if (addr.Count == 2 && SStr.TestInt(addr.GetField(0)) && SStr.TestInt(addr.GetField(1)) && data.GetField(1).Contains("/"))
					return MsgV12Type.Type3;
				break;

			case 4:
				// Type1
				if (SStr.TestInt(data.GetField(1)))
					return MsgV12Type.Type1;
				// Type4
				addr = SStr.GetFields(data.GetField(1), SStr.group_A9);
				// Type4 has the same address rule as Type3, plus an integer third field.
				if (addr.Count == 2 && SStr.TestInt(addr.GetField(0)) && SStr.TestInt(addr.GetField(1)) && data.GetField(1).Contains("/") && SStr.TestInt(data.GetField(2)))
					return MsgV12Type.Type4;
				// Type5
				zone = SStr.GetFields(data.GetField(2), SStr.group_A9);
				device = SStr.GetFields(data.GetField(3), SStr.group_A9);
				// Type5 needs the third field to read "ШС" plus a number and the fourth to read
				// "Прибор" plus a number, with '/' in the second field.
				if (zone.GetField(0) == "ШС" && SStr.TestInt(zone.GetField(1)) && (device.GetField(0) == "Прибор" && SStr.TestInt(device.GetField(1))) && data.GetField(1).Contains("/"))
					return MsgV12Type.Type5;
				break;
			case 5:
				// Type2
				zone = SStr.GetFields(data.GetField(3), SStr.group_A9);
				device = SStr.GetFields(data.GetField(4), SStr.group_A9);
				// Type2 has the zone and device pair shifted one field right, with an integer
				// third field between the address and the pair.
				if (zone.GetField(0) == "ШС" && SStr.TestInt(zone.GetField(1)) && (device.GetField(0) == "Прибор" && SStr.TestInt(device.GetField(1))) && data.GetField(1).Contains("/") && SStr.TestInt(data.GetField(2)))
					return MsgV12Type.Type2;
				break;
			}
			return MsgV12Type.Type0;
		}

		/// <summary>
		/// Linear search over the table. An unknown text returns "", which makes ToC2000PRN skip
		/// formatting and return "".
		/// </summary>
		private string GetC2000Text(string _textARM)
		{
			for (int i = 0; i < MessagesV12x.Length; i++)
				if (_textARM == MessagesV12x[i].TextARM)
					return MessagesV12x[i].TextC2000;
			return "";
		}

		/// <summary>
		/// Returns true only when it prepended the header. Trace: counter 0 → -1, so the header is
		/// added and the counter is reset to 50. The next 50 calls bring it down to 0 with no
		/// header, and the 52nd call adds it again. A header therefore opens every 51 formatted
		/// rows.
		/// </summary>
		private bool AddHeader(ref string _text)
		{
			RowCounter--;
			if (RowCounter < 0)
			{
				RowCounter = MaxRowCounter;
				_text = HeaderLines + _text;	// добавление заглавия таблицы
				return true;
			}
			return false;
		}

		/// <summary>
		/// Returns one finished row (with a header in front when due), or "" for anything it does
		/// not format. Callers can treat "" as nothing to output.
		/// </summary>
		public string ToC2000PRN(Message _msg)
		{
			// A keep-alive yields a blank row and does not go through AddHeader, so it does not
			// count toward the header cycle.
			if (_msg.Type == "KEEP_ALIVE_ORION")
			{
				return TemplateLine;
			}

			// 07.04.09 for ARM V1.2	EventMsg		^\d+/\d+ <type> <par>+$
			if (_msg.Type == "MESSAGE_ARM_ORION")
			{
				switch ((ORIONMessage.TYPE)_msg.Get("OrionType"))
				{
				case ORIONMessage.TYPE.ALARM:
					break;

				case ORIONMessage.TYPE.EVENT:
					// Field 0 holds the event text used for the label lookup. The later fields
					// carry the address, partition, zone and device parts tested by
					// GetMsgV12xType.
					SStr data = SStr.GetFields(_msg.Get("EventText").ToString(), SStr.group_All);
					SStr addr, zone, device;

					string text = TemplateLine;
					string c2000text = GetC2000Text(data.GetField(0));
					// Uses the local time of formatting, not a time taken from the message. The
					// pattern gives exactly 14 characters, e.g. "09.02 13:36:05", which fills cell
					// 1–14.
					string datetimetext = DateTime.Now.ToString("dd.MM HH:mm:ss");
					// Both the label lookup and a recognised layout are needed. If either fails,
					// control falls through to the final return "".
					if (c2000text != "")
						switch (GetMsgV12xType(data))
						{
						case MsgV12Type.Type0:
							// формат не поддерживается
							return "";
						case MsgV12Type.Type1:
							//Дата   Время |   Событие      |Прибор |Раздел (№ и название)|  Пользователь  |
							//  09.02 13:36 ОБРЫВ ШС          046   C0  42                                 
							SStr.ReplaceLeftAlign(ref text, datetimetext, 1, 14);
							// The Прибор cell (33–39) is split into a right-aligned 3-character
							// device part at 33, a separator at 36 and a 3-character part at 37.
							// Type1 fills it with the fixed "0" and "C0".
							SStr.ReplaceLeftAlign(ref text, c2000text, 16, 16);
							// пропущен <part> 0
							SStr.ReplaceRightAlign(ref text, "0", 33, 3);
							// пропущен <state> С0
							SStr.ReplaceLeftAlign(ref text, "C0", 37, 3);
							// заполнение <object>
							SStr.ReplaceRightAlign(ref text, data.GetFieldTrim(1, ' '), 41, 4);
							// заполнение <zone_name>
							SStr.ReplaceLeftAlign(ref text, data.GetFieldTrim(2, ' '), 46, 16);
							// заполнение <par_n> следующего в списке числа
							{
								// The user cell shows the first integer found in the fourth field,
								// e.g. "№ ПАРОЛЯ: 12". If the field has no integer it is shown
								// trimmed, and if the field is empty the cell shows "№ ПАРОЛЯ:
								// НЕТ". The value -1 marks that no integer was found.
								if (data.GetField(3) != "")
								{
									SStr list = SStr.GetFields(data.GetField(3), SStr.group_A9);
									int number = -1;
									for (int i = 0; i < list.Count; ++i)
										if (SStr.TestInt(list.GetField(i)))
										{
											number = SStr.StrToInt(list.GetField(i));
											break;
										}
									if (number != -1)
										SStr.ReplaceLeftAlign(ref text, "№ ПАРОЛЯ: " + number, 63, 16);
									else
										SStr.ReplaceLeftAlign(ref text, data.GetFieldTrim(3, ' '), 63, 16);
								}
								else
									SStr.ReplaceLeftAlign(ref text, "№ ПАРОЛЯ: НЕТ", 63, 16);
							}
							// The return value is ignored here, since the header, when due, has
							// already been put in front of text.
							AddHeader(ref text);	// добавление заглавия таблицы
							return text;

						case MsgV12Type.Type2:
							//Дата   Время |   Событие      |Прибор |Раздел (№ и название)|  Пользователь  |
							//  09.02 13:35 ВОССТАНОВЛ. ШС    140 1 C0  2
							SStr.ReplaceLeftAlign(ref text, datetimetext, 1, 14);
							SStr.ReplaceLeftAlign(ref text, c2000text, 16, 16);
							zone = SStr.GetFields(data.GetField(3), SStr.group_A9);
							device = SStr.GetFields(data.GetField(4), SStr.group_A9);
							// For Type2 the device number comes from the fifth field and the zone
							// number from the fourth, and the integer third field goes into the
							// partition cell at 41.
							SStr.ReplaceRightAlign(ref text, device.GetField(1), 33, 3);
							SStr.ReplaceLeftAlign(ref text, "/", 36, 1);
							SStr.ReplaceLeftAlign(ref text, zone.GetField(1), 37, 3);
							SStr.ReplaceRightAlign(ref text, data.GetFieldTrim(2, ' '), 41, 4);
							AddHeader(ref text);	// добавление заглавия таблицы
							return text;

						case MsgV12Type.Type3:
							//Дата   Время |   Событие      |Прибор |Раздел (№ и название)|  Пользователь  |
							//  09.02 13:38 ВЗЯТ ШС            085 C0  
							SStr.ReplaceLeftAlign(ref text, datetimetext, 1, 14);
							SStr.ReplaceLeftAlign(ref text, c2000text, 16, 16);
							addr = SStr.GetFields(data.GetField(1), SStr.group_A9);
							// Type3 takes both halves of the "a/b" address from the second field
							// and leaves the partition and user cells blank.
							SStr.ReplaceRightAlign(ref text, addr.GetField(0), 33, 3);
							SStr.ReplaceLeftAlign(ref text, "/", 36, 1);
							SStr.ReplaceLeftAlign(ref text, addr.GetField(1), 37, 3);
							AddHeader(ref text);
							return text;

						case MsgV12Type.Type4:
							//Дата   Время |   Событие      |Прибор |Раздел (№ и название)|  Пользователь  |
							//  09.02 13:39 НЕВЗЯТИЕ          0 / 1   1                    
							SStr.ReplaceLeftAlign(ref text, datetimetext, 1, 14);
							SStr.ReplaceLeftAlign(ref text, c2000text, 16, 16);
							addr = SStr.GetFields(data.GetField(1), SStr.group_A9);
							SStr.ReplaceRightAlign(ref text, addr.GetField(0), 33, 3);
							SStr.ReplaceLeftAlign(ref text, "/", 36, 1);		// "/"
							SStr.ReplaceLeftAlign(ref text, addr.GetField(1), 37, 3);
							// Type4 differs from Type3 only by the partition number from the third
							// field.
							SStr.ReplaceRightAlign(ref text, data.GetFieldTrim(2, ' '), 41, 4);
							AddHeader(ref text);
							return text;

						case MsgV12Type.Type5:
							//Дата   Время |   Событие      |Прибор |Раздел (№ и название)|  Пользователь  |
							//  09.02 17:11 ЗАПРОС СНЯТИЯ      039 C0                   
							SStr.ReplaceLeftAlign(ref text, datetimetext, 1, 14);
							SStr.ReplaceLeftAlign(ref text, c2000text, 16, 16);
							zone = SStr.GetFields(data.GetField(2), SStr.group_A9);
							device = SStr.GetFields(data.GetField(3), SStr.group_A9);
							// Type5 follows Type2's device/zone placement, with fields shifted one
							// place left and no partition value.
							SStr.ReplaceRightAlign(ref text, device.GetField(1), 33, 3);
							SStr.ReplaceLeftAlign(ref text, "/", 36, 1);
							SStr.ReplaceLeftAlign(ref text, zone.GetField(1), 37, 3);
							AddHeader(ref text);
							return text;
						}
					break;

				case ORIONMessage.TYPE.PARTS_LIST:
					break;

				case ORIONMessage.TYPE.ZONES_LIST:
					break;

				case ORIONMessage.TYPE.PART_STATE:
					break;

				case ORIONMessage.TYPE.PART_P_STATE:
					break;

				case ORIONMessage.TYPE.ZONE_STATE:
					break;

				case ORIONMessage.TYPE.KEY_ANSWER:
					break;

				case ORIONMessage.TYPE.SERVER_ANSWER:
					break;

				case ORIONMessage.TYPE.ELEMENT_STATE:
					break;

				case ORIONMessage.TYPE.TIME_ANSWER:
					break;

				case ORIONMessage.TYPE.CLIENT_ACK:
					break;

				case ORIONMessage.TYPE.PARTS_REQUEST:
					break;

				case ORIONMessage.TYPE.PART_CONTROL:
					break;

				case ORIONMessage.TYPE.ZONE_CONTROL:
					break;

				case ORIONMessage.TYPE.TIME_REQUEST:
					break;

				case ORIONMessage.TYPE.SECURITY_KEY:
					break;

				case ORIONMessage.TYPE.SERVER_REQUEST:
					break;

				case ORIONMessage.TYPE.GUARDIAN_INFO:
					break;
				}
			}
			// Reached by every other message type, by an unknown event label and by alarm
			// messages.
			return "";
		}
		
		public byte[] ToBytes(string text)
		{
			try
			{
				// Any failure, including an encoding unavailable on the running platform, gives an
				// empty array rather than an exception.
				return Encoding.GetEncoding(866).GetBytes(text);		// 866= DOS Cyrillic
			}
			catch (Exception)
			{
				return new byte[0];
			}
		}


	} //	public class C2000PRN : IC2000PRN

	/// <summary>
	/// Port settings are held in fields and only copied into a new SerialPort when Open runs.
	/// Changing Name, BaudRate or the timeouts while open does not affect the open port.
	/// </summary>
	public class COMPort
	{
		// максимальный размер буферов чтения и записи
		public const int _MaxBuffSize = 4096;

		// описание объявления делегата для обработки данных из COM-порта
		public delegate void COMPortDataReceivedDelegate(COMPort ComPort, byte[] buffer, int offset, int count);

		// событие приронения данных
		public event COMPortDataReceivedDelegate DataReceived;

		// обработчик события приндждения данных
		void SerialDataReceivedProc(object sender, SerialDataReceivedEventArgs e)
		{
			// Runs on the SerialPort event thread. Only the bytes already counted are read, so the
			// buffer is sized to that count. The handler is called with the number actually read.
			int _count = BytesToRead();
			// The buffer is allocated per event, so each handler call gets its own array.
			byte[] _buffer = new byte[_count];
			_count = ReadData(_buffer, 0, _count);

			// передать управление обработчику принятых данных
			if (DataReceived != null) DataReceived(this, _buffer, 0, _count);
		}

		// экземпляр объекта COM-порта
		private SerialPort _Port = null;

		// имя COM-порта
		private string _name = null;
		// установка имени COM-порта
		public string Name
		{
			set
			{
				// A null or empty name is ignored and the previous name is kept.
				if (value != null && value != "")
					_name = value;
			}
			get
			{
				return _name;
			}
		}

		// скорость портпа
		private int _baudrate = 115200;
		// установка скорости COM-порта
		public int BaudRate
		{
			set
			{
				// Zero is ignored so the earlier rate, 115200 by default, is kept. Other values,
				// including negative ones, are stored as given.
				if (value != 0)
					_baudrate = value;
			}
			get
			{
				return _baudrate;
			}
		}

		// таймаут при чтении
		private int _readtimeout = SerialPort.InfiniteTimeout;
		/// <summary>
		/// Defaults to infinite, so ReadString and ReadData can block until data arrives unless
		/// this is set before Open.
		/// </summary>
		public int ReadTimeOut
		{
			set
			{
				_readtimeout = value;
			}
			get
			{
				return _readtimeout;
			}
		}

		// таймаут при записи
		private int _writetimeout = SerialPort.InfiniteTimeout;
		public int WriteTimeOut
		{
			set
			{
				_writetimeout = value;
			}
			get
			{
				return _writetimeout;
			}
		}

		/// <summary>
		/// This and the other signal getters return false both when there is no port and when the
		/// underlying property throws.
		/// </summary>
		public bool IsOpen
		{
			get
			{
				try
				{
					if (_Port != null)
						return _Port.IsOpen;
					else
						return false;
				}
				catch (Exception)
				{
					return false;
				}
			}
		}

		public bool CDHolding
		{
			get
			{
				try
				{
					if (_Port != null)
						return _Port.CDHolding;
					else
						return false;
				}
				catch (Exception)
				{
					return false;
				}
			}
		}

		public bool DsrHolding
		{
			get
			{
				try
				{
					if (_Port != null)
						return _Port.DsrHolding;
					else
						return false;
				}
				catch (Exception)
				{
					return false;
				}
			}
		}

		public bool DtrEnable
		{
			get
			{
				try
				{
					if (_Port != null)
						return _Port.DtrEnable;
					else
						return false;
				}
				catch (Exception)
				{
					return false;
				}
			}
			// With no port the value is dropped, and Open does not apply it later, so it must be
			// set after Open. The same holds for RtsEnable.
			set
			{
				try
				{
					if (_Port != null)
						_Port.DtrEnable = value;
				}
				catch (Exception)
				{
				}
			}
		}

		public bool RtsEnable
		{
			get
			{
				try
				{
					if (_Port != null)
						return _Port.RtsEnable;
					else
						return false;
				}
				catch (Exception)
				{
					return false;
				}
			}
			set
			{
				try
				{
					if (_Port != null)
						_Port.RtsEnable = value;
				}
				catch (Exception)
				{
				}
			}
		}

		public bool CtsHolding
		{
			get
			{
				try
				{
					if (_Port != null)
						return _Port.CtsHolding;
					else
						return false;
				}
				catch (Exception)
				{
					return false;
				}
			}
		}

		// открыть COM-порт
		public bool Open(string name, int baudrate)
		{
			// A port that already exists makes this return false without changing the stored name
			// or rate.
			if (_Port != null)
				return false;

			if (name != null && name != "")
				_name = name;

			if (baudrate != 0)
				_baudrate = baudrate;

			return Open();
		}

		// открыть COM-порт
		public bool Open()
		{
			if (_Port != null)
				return false;

			try
			{
				// создаем экземпляр класса
				_Port = new SerialPort();

				// устанавливаем параметры объекта COMport
				_Port.BaudRate = _baudrate;
				// Fixed 8 data bits, no parity, one stop bit and no handshake. Only rate, name and
				// timeouts are configurable.
				_Port.DataBits = 8;
				_Port.Encoding = Encoding.ASCII;
				_Port.Handshake = Handshake.None;
				// WriteString and ReadString use this "\r" terminator and the ASCII encoding.
				// Bytes from ToBytes go through WriteData instead.
				_Port.NewLine = "\r";
				_Port.Parity = Parity.None;
				_Port.PortName = _name;
				_Port.StopBits = StopBits.One;
				_Port.ReadBufferSize = _MaxBuffSize;
				_Port.WriteBufferSize = _MaxBuffSize;
				_Port.ReadTimeout = _readtimeout;
				_Port.WriteTimeout = _writetimeout;

				// открываем COM-порт
				_Port.Open();

				if (_Port.IsOpen)
				{
					// The handler is attached only after a successful open, so failed attempts
					// leave no subscription behind.
					_Port.DataReceived += new SerialDataReceivedEventHandler(SerialDataReceivedProc);
					return true;
				}
				else
				{
					_Port.Dispose();
					_Port = null;
					return false;
				}
			}
			catch (Exception)
			{
				// освобождаем ресурсы
				if (_Port != null)
					_Port.Dispose();
				// On any failure _Port is cleared, so a later Open can try again.
				_Port = null;
				return false;
			}
		}

		public void Close()
		{
			// проверяем объект на null
			if (_Port == null)
				return;

			try
			{
				if (_Port != null)
				{
					// закрываем COM-порт
					_Port.Close();
				}

				// освобождаем ресурсы
				_Port.Dispose();
				// Clearing _Port, even when Close throws, is what lets Open create a new port
				// afterwards.
				_Port = null;
			}
			catch (Exception)
			{
				_Port = null;
			}
		}

		public bool WriteString(string data)
		{
			if (_Port == null)
				return false;

			try
			{
				// записьстроки в COM-порт
				_Port.DiscardInBuffer();
				// Any unread received bytes are discarded before writing, so a reply read later
				// cannot be mixed with older data.
				_Port.WriteLine(data);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Returns "" both on failure or timeout and for an empty line, so callers cannot tell
		/// these apart.
		/// </summary>
		public string ReadString()
		{
			if (_Port == null)
				return "";

			try
			{
				// чтение строки из COM-порта
				return _Port.ReadLine();
			}
			catch (Exception)
			{
				return "";
			}
		}

		/// <summary>
		/// Buffers longer than WriteBufferSize (4096 as set by Open) are refused, not split.
		/// </summary>
		public bool WriteData(byte[] buff)
		{
			if (_Port == null)
				return false;

			if (buff == null)
				return false;

			try
			{
				// запись данных в COM-порт
				if (buff.Length > _Port.WriteBufferSize)
					return false;

				_Port.Write(buff, 0, buff.Length);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		public bool WriteData(byte[] buff, int offset, int count)
		{
			if (_Port == null)
				return false;

			if (buff == null)
				return false;

			// Negative offset or count is not rejected here; Write's exception then becomes false.
			if (offset + count > buff.Length)
				return false;

			try
			{
				// запись данных в COM-порт
				if (count > _Port.WriteBufferSize)
					return false;

				_Port.Write(buff, offset, count);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Returns the byte count from SerialPort.Read. Zero also stands for no port or a failed
		/// read.
		/// </summary>
		public int ReadData(byte[] buff, int offset, int len)
		{
			if (_Port == null)
				return 0;

			try
			{
				// чтение данных из COM-порта
				return _Port.Read(buff, offset, len);
			}
			catch (Exception)
			{
				return 0;
			}
		}

		/// <summary>
		/// Returns 0 when there is no port or the query throws.
		/// </summary>
		public int BytesToRead()
		{
			if (_Port == null)
				return 0;

			try
			{
				return _Port.BytesToRead;
			}
			catch (Exception)
			{
				return 0;
			}
		}
	}
}
