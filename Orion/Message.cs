/*
 * Moves messages between the Orion protocol layer and the rest of the program, and writes log
 * files. Message is a loosely typed envelope: a Type string from MessageType, raw Content bytes
 * and a Hashtable of named parameters. MessagePacker.Unpack decodes Content through ORIONMessage
 * and copies its type, header fields and parameters into the Message. Pack reverses this for
 * MESSAGE_ARM_ORION messages, reading back the OrionType, Counter and IPAddress keys that Unpack
 * writes. Tracer appends timestamped lines to one log file under a lock, filtered by level, and
 * periodically renames the file by date and deletes old copies.
 */
using System;
using System.Text;
using System.Collections;
using System.Runtime.InteropServices;

namespace Orion
{
	#region Класс MessageType
	[ComVisible(true)]
	public class MessageType
	{
		/// <summary>
		/// Type values are compared by string content; each constant equals its own name.
		/// </summary>
		public const string MESSAGE_ARM_ORION = "MESSAGE_ARM_ORION";
		public const string ACKNOWLEDGE_ARM_ORION = "ACKNOWLEDGE_ARM_ORION";
		public const string KEEP_ALIVE_ORION = "KEEP_ALIVE_ORION";
		public const string NOTIFICATION_DRV_ORION = "NOTIFICATION_DRV_ORION";

		public const string DEBUG_DRV_ORION = "DEBUG_DRV_ORION";
		public const string DEBUG2_DRV_ORION = "DEBUG2_DRV_ORION";
		public const string STATS_DRV_ORION = "STATS_DRV_ORION";
	}
	#endregion

	#region Класс MessagePacker
	[ComVisible(false)]
	static public class MessagePacker
	{
		/// <summary>
		/// Only MESSAGE_ARM_ORION is packed; other types return false and leave Content untouched.
		/// Counter and IPAddress are unboxed as uint, the type Unpack stores. A missing key returns
		/// "", and then the cast throws InvalidCastException. Every parameter, those header keys
		/// included, is then copied into the ORIONMessage.
		/// </summary>
		public static bool Pack(Message _msg)
		{
            switch (_msg.Type)
			{
				case MessageType.MESSAGE_ARM_ORION :
				{

					ORIONMessage.TYPE orionMsgType = (ORIONMessage.TYPE)_msg.Get("OrionType");
					ORIONMessage orionMsg = new ORIONMessage(orionMsgType);
					orionMsg.Header.Counter = (uint)_msg.Get("Counter");
					orionMsg.Header.IPAddress = (uint)_msg.Get("IPAddress");
					foreach (DictionaryEntry param in _msg.Params)
						orionMsg.Set(param.Key.ToString(), param.Value);
					switch (orionMsgType)
					{
						case ORIONMessage.TYPE.ALARM: 
						{

						} break;
						case ORIONMessage.TYPE.EVENT: 
						{

						} break;
						case ORIONMessage.TYPE.PARTS_LIST: 
						{

						} break;
						case ORIONMessage.TYPE.ZONES_LIST: 
						{

						} break;
						case ORIONMessage.TYPE.PART_STATE: 
						{

						} break;
						case ORIONMessage.TYPE.PART_P_STATE: 
						{

						} break;
						case ORIONMessage.TYPE.ZONE_STATE: 
						{

						} break;
						case ORIONMessage.TYPE.KEY_ANSWER:
						{

						} break;
						case ORIONMessage.TYPE.SERVER_ANSWER:
						{

						} break;
						case ORIONMessage.TYPE.ELEMENT_STATE:
						{

						} break;					
						case ORIONMessage.TYPE.TIME_ANSWER: 
						{

						} break;
						case ORIONMessage.TYPE.CLIENT_ACK: 
						{

						} break;
						case ORIONMessage.TYPE.PARTS_REQUEST: 
						{

						} break;
						case ORIONMessage.TYPE.PART_CONTROL: 
						{

						} break;
						case ORIONMessage.TYPE.ZONE_CONTROL: 
						{

						} break;
						case ORIONMessage.TYPE.TIME_REQUEST: 
						{

						} break;
						case ORIONMessage.TYPE.SECURITY_KEY: 
						{

						} break;
						case ORIONMessage.TYPE.SERVER_REQUEST: 
						{

						} break;	
						case ORIONMessage.TYPE.GUARDIAN_INFO:
						{

						} break;
					}

					// Content is replaced only when ORIONMessage.Pack succeeds; otherwise control
					// falls through to return false.
					if (orionMsg.Pack())
					{
						_msg.Content = orionMsg.Content;
						return true;
					}
					
				} break;
			}
			return false;
		}

		/// <summary>
		/// On success the message becomes MESSAGE_ARM_ORION, with OrionType stored as uint and the
		/// header fields set. The decoded parameters come after and overwrite same-named keys, and
		/// existing parameters are not cleared. On failure _msg is left untouched and false is
		/// returned.
		/// </summary>
		public static bool Unpack(Message _msg)
		{
			ORIONMessage orionMsg = new ORIONMessage(_msg.Content);
			if (orionMsg.Unpack())
			{
				_msg.Type = MessageType.MESSAGE_ARM_ORION;
				_msg.Set("OrionType", (uint)orionMsg.Type);
				_msg.Set("Counter", orionMsg.Header.Counter);
				_msg.Set("IPAddress", orionMsg.Header.IPAddress);
				foreach (DictionaryEntry param in orionMsg.Params)
					_msg.Set(param.Key.ToString(), param.Value);

				switch (orionMsg.Type)
				{
							case ORIONMessage.TYPE.ALARM: 
							{

							} break;
							case ORIONMessage.TYPE.EVENT: 
							{

							} break;
							case ORIONMessage.TYPE.PARTS_LIST: 
							{

							} break;
							case ORIONMessage.TYPE.ZONES_LIST: 
							{

							} break;
							case ORIONMessage.TYPE.PART_STATE: 
							{

							} break;
							case ORIONMessage.TYPE.PART_P_STATE: 
							{

							} break;
							case ORIONMessage.TYPE.ZONE_STATE: 
							{

							} break;
							case ORIONMessage.TYPE.KEY_ANSWER:
							{

							} break;
							case ORIONMessage.TYPE.SERVER_ANSWER:
							{

							} break;
							case ORIONMessage.TYPE.ELEMENT_STATE:
							{

							} break;
							case ORIONMessage.TYPE.TIME_ANSWER: 
							{

							} break;
							case ORIONMessage.TYPE.CLIENT_ACK: 
							{

							} break;
							case ORIONMessage.TYPE.PARTS_REQUEST: 
							{

							} break;
							case ORIONMessage.TYPE.PART_CONTROL: 
							{

							} break;
							case ORIONMessage.TYPE.ZONE_CONTROL: 
							{

							} break;
							case ORIONMessage.TYPE.TIME_REQUEST: 
							{

							} break;
							case ORIONMessage.TYPE.SECURITY_KEY: 
							{

							} break;
							case ORIONMessage.TYPE.SERVER_REQUEST: 
							{

							} break;	
							case ORIONMessage.TYPE.GUARDIAN_INFO:
							{

							} break;

						}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Puts OrionType first, then every other parameter as " key: value", leaving out the three
		/// header keys. Hashtable order is unspecified, so the order of the rest can vary, and a
		/// missing OrionType prints empty.
		/// </summary>
		public static string DebugMessage(Message _msg)
		{
			string text = "";
			
			text += "OrionType: " + _msg.Get("OrionType");
			foreach (DictionaryEntry param in _msg.Params)
			{
				
				if (param.Key.ToString() != "OrionType")
				if (param.Key.ToString() != "Counter")
				if (param.Key.ToString() != "IPAddress")
				text += " " + param.Key.ToString() + ": " + param.Value.ToString();
			}
			
			return text;
		}
	}
	#endregion

	#region Сообщение
	[ClassInterface(ClassInterfaceType.AutoDual)]
	public class Message : ICloneable
	{
		public int Id = 0;
		public byte[] Content = null;
		/// <summary>
		/// Local time at construction; Clone keeps the original's stamp.
		/// </summary>
		public DateTime TimeStamp = DateTime.Now;
		public int LifeTime = 240;
		public int ModuleId = 0;
		private Hashtable _params = new Hashtable();
		/// <summary>
		/// Returns the live table, so changes made through it are seen by Get and Set.
		/// </summary>
		public Hashtable Params
		{
			get{ return _params; }
		}
		public string Type = "";
		public string Address = "";
		public string Text = "";

		public Message()
		{ }
		public Message(string _type)
		{
			Type = _type;
		}
		public Message(byte[] _content)
		{
			Content = _content;
		}
		public Message(string _text,
			byte[] _content)
		{
			Text = _text;
			Content = _content;
		}
		/// <summary>
		/// Copies _count bytes from _offset only when the source holds them all. From 10 bytes,
		/// offset 4 and count 6 copy bytes 4–9, but count 7 needs 11 bytes and leaves Content null.
		/// </summary>
		public Message(string _text,
			byte[] _content,
			int _offset, int _count)
		{
			Text = _text;
			if (_content != null)
				if (_content.Length >= _offset + _count)
				{
					Content = new byte[_count];
					for (int i = 0; i < _count; i++)
						Content[i] = _content[_offset + i];
				}
		}
		/// <summary>
		/// Adds or replaces the entry. A null key makes Hashtable throw, and the exception is
		/// swallowed, so the call does nothing.
		/// </summary>
		public void Set(string _key, object _value)
		{
			try
			{
				_params[_key] = _value;
			}
			catch (Exception)
			{}
		}
		/// <summary>
		/// Returns "" for a missing or null key. Callers can call ToString on the result without a
		/// null check, but cannot tell a missing key from a stored empty string.
		/// </summary>
		public object Get(string _key)
		{
			try
			{
				if (_params.ContainsKey(_key))
					return _params[_key];
			}
			catch (Exception){}

			return "";
		}
		/// <summary>
		/// The parameter table and the Content array are copied, so adding keys or changing bytes
		/// in the clone leaves the original alone. Parameter values themselves stay shared between
		/// both.
		/// </summary>
		public object Clone()
		{
			Message copy = (Message)this.MemberwiseClone();
			copy._params = (Hashtable)_params.Clone();
			if (Content != null)
				copy.Content = (byte[])Content.Clone();	
			return copy;
		}
	}
	#endregion

	#region Трэйсер
	public class Tracer
	{
        #region Определение типа файла и настройки ротации
        /// <summary>
        /// Ordered by verbosity: a line is written when the configured level is at or above its
        /// own. At WARN, Error lines pass and Info lines are dropped; NONE suppresses every leveled
        /// call but not plain Write(string).
        /// </summary>
        public enum eLogLevel
        {
            NONE = 0,
            FATAL = 1,
            ERROR = 2,
            WARN = 3,
            STATUS = 4,
            INFO = 5,
            DEBUG = 6,
        }

        //Текущий уровень отладки
        private eLogLevel level = eLogLevel.NONE;

        //Имя файла трассировки
        volatile private string logFileName = "output.log";
        /// <summary>
        /// Absolute path that is actually written; both property setters keep it in step with
        /// logFileName.
        /// </summary>
        volatile private string logFileFullName = "";
       
        //Объект синхронизации файла
        private object oWriteError = new object();

        /// <summary>
        /// Days to keep rotated files; 0 turns off rotation and cleanup in Write.
        /// </summary>
        private int logRotateDays = 30;
        /// <summary>
        /// Days between rotations; the setter rejects values below 1.
        /// </summary>
        private int logRotatePeriod = 1;

        /// <summary>
        /// Date of the last rotation. It starts as the construction date, so the first rotation
        /// comes logRotatePeriod days after construction.
        /// </summary>
        private DateTime OldDateTime = DateTime.Now.Date;
        #endregion

        #region Конструкторы
        public Tracer()
		{ 
			logFileFullName = System.IO.Path.Combine(
				AppDomain.CurrentDomain.BaseDirectory, 
				logFileName);
		}
		/// <summary>
		/// Goes through the setter, so a relative name resolves against the application base
		/// directory; Path.Combine keeps a rooted name as given.
		/// </summary>
		public Tracer(string _logFileName)
		{
			LogFileName = _logFileName;
		}
		#endregion

		#region Параметры логгирования
        public eLogLevel LogLevel
        {
            get { return level; }
            set { level = value; }
        }
        public string LogFileName
        {
			get { return logFileName; }
			set 
			{ 
				logFileName = value;
				logFileFullName = System.IO.Path.Combine(
					AppDomain.CurrentDomain.BaseDirectory, 
					logFileName);
			}
		}
		public string LogFileFullName
		{
			get { return logFileFullName; }
			set
			{
				logFileFullName = value;
				logFileName = System.IO.Path.GetFileName(logFileFullName);
			}
		}
		public bool GreaterOrEqualLogLevel(eLogLevel _level)
		{
			if (level >= _level)
				return true;
			return false;
		}
		public bool EqualLogLevel(eLogLevel _level)
		{
			if (level == _level)
				return true;
			return false;
		}
        public int LogRotateDays
        {
            get { return logRotateDays;  }
            set { if (value >= 0) logRotateDays = value; }
        }
        public int LogRotatePeriod
        {
            get { return logRotatePeriod; }
            set { if (value > 0) logRotatePeriod = value; }
        }
        #endregion

        #region Очистка логов
        public void LogFilesCleanup()
        {
            LogFilesCleanup(DateTime.Now);
        }
        /// <summary>
        /// Deletes rotated files dated before today minus logRotateDays. '?' is not a date format
        /// specifier, so ToString yields the literal wildcard "????-??-??", and the search matches
        /// any name-xxxx-xx-xx file with the log's extension. The date is read from the last 10
        /// characters of the name: the year starts 10 from the end, the month 5 and the day 2. With
        /// 30 days, a file dated exactly 30 days ago stays, and unparsable names are skipped.
        /// </summary>
        public void LogFilesCleanup(DateTime now)
        {
            string path = System.IO.Path.GetDirectoryName(logFileFullName);
            DateTime expired = now.Date.AddDays(-logRotateDays);
            string[] files = System.IO.Directory.GetFiles(path,
                System.IO.Path.GetFileNameWithoutExtension(logFileFullName) +
                "-" + expired.ToString("????-??-??") +
                System.IO.Path.GetExtension(logFileFullName));
            foreach (string fileName in files)
            {
                try
                {
                    string s = System.IO.Path.GetFileNameWithoutExtension(fileName);
                    if (s.Length >= 10)
                    {
                        DateTime time = new DateTime(int.Parse(s.Substring(s.Length - 10, 4)),//Год
                            int.Parse(s.Substring(s.Length - 5, 2)),//Месяц
                            int.Parse(s.Substring(s.Length - 2, 2)));//День
                        if (time < expired)
                            if (System.IO.File.Exists(fileName))
                                System.IO.File.Delete(fileName);
                    }
                }
                catch (Exception)
                { }
            }
        }
        #endregion

        #region Write
        /// <summary>
        /// Holds the lock through both rotation and append, so writers on this instance neither
        /// interleave nor write while the file is being moved. The file is opened and closed for
        /// each line and appended in Encoding.Default. Any I/O error drops the line without
        /// reporting it.
        /// </summary>
        public void Write(string _text)
		{
            DateTime now = DateTime.Now;
            lock (oWriteError)
			{
				try
				{
				if (LogRotateDays > 0)
					if (OldDateTime.AddDays(logRotatePeriod) <= now.Date)
				{
                    string dir = System.IO.Path.GetDirectoryName(logFileFullName);
                    string oldFileName = logFileFullName;
                    DateTime yesterday = now.AddDays(-1);
                    string newFileName = System.IO.Path.Combine(dir,
                        System.IO.Path.GetFileNameWithoutExtension(logFileFullName) +
                        "-" + yesterday.ToString("yyyy-MM-dd") +
                        System.IO.Path.GetExtension(logFileFullName));
                    if (System.IO.File.Exists(oldFileName))
                    {
                        if (System.IO.File.Exists(newFileName))
                            System.IO.File.Delete(newFileName);
                        System.IO.File.Move(oldFileName, newFileName);
                    }
                    LogFilesCleanup(now);
                    OldDateTime = now.Date;
                }
				}
				catch(Exception)
				{}
				try
				{
				using (System.IO.StreamWriter sw = new System.IO.StreamWriter(
					logFileFullName, true, System.Text.Encoding.Default))
					sw.WriteLine(now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + _text);
				}
				catch(Exception)
				{}
			}
		}
		/// <summary>
		/// Formatting errors, such as too few args for the placeholders, are swallowed and nothing
		/// is logged.
		/// </summary>
		public void Write(string _format, params object[] _args)
		{
			try
			{
				this.Write(string.Format(_format,_args));
			}
			catch(Exception){}
		}
		public void Write(string _text, byte[] _src)
		{
			Write(_text + " " + ToHexString(_src, 0, _src == null ? 0 : _src.Length));
		}
		public void Write(string _text, byte[] _src, int _offset, int _len)
		{
			Write(_text + " " + ToHexString(_src, _offset, _len));
		}

		public void Write(eLogLevel _level, string _text)
		{
			if (level >= _level)
				Write(_text);
		}
		/// <summary>
		/// Checks the level before formatting, so suppressed messages cost no string work.
		/// </summary>
		public void Write(eLogLevel _level, 
			string _format, params object[] _args)
		{
			if (level >= _level)
				try
				{
					Write(string.Format(_format, _args));
				}
				catch(Exception){}
		}
		public void Write(eLogLevel _level, 
			string _text, byte[] _src)
		{
			if (level >= _level)
				Write(_text + " " + ToHexString(_src, 0, _src == null ? 0 : _src.Length));
		}
		public void Write(eLogLevel _level,
			string _text, byte[] _src, int _offset, int _len)
		{
			if (level >= _level)
				Write(_text + " " + ToHexString(_src, _offset, _len));
		}

		/// <summary>
		/// These wrappers only fix the level passed on to Write.
		/// </summary>
		public void Fatal(string _text)
		{
			Write(eLogLevel.FATAL, _text);
		}
		public void Fatal(string _format, params object[] _args)
		{
			Write(eLogLevel.FATAL, _format, _args);
		}

		public void Error(string _text)
		{
			Write(eLogLevel.ERROR, _text);
		}
		public void Error(string _format, params object[] _args)
		{
			Write(eLogLevel.ERROR, _format, _args);
		}

		public void Warn(string _text)
		{
			Write(eLogLevel.WARN, _text);
		}
		public void Warn(string _format, params object[] _args)
		{
			Write(eLogLevel.WARN, _format, _args);
		}
		public void Status(string _text)
		{
			Write(eLogLevel.STATUS, _text);
		}
		public void Status(string _format, params object[] _args)
		{
			Write(eLogLevel.STATUS, _format, _args);
		}
		public void Info(string _text)
		{
			Write(eLogLevel.INFO, _text);
		}
		public void Info(string _format, params object[] _args)
		{
			Write(eLogLevel.INFO, _format, _args);
		}
		public void Debug(string _text)
		{
			Write(eLogLevel.DEBUG, _text);
		}
		public void Debug(string _format, params object[] _args)
		{
			Write(eLogLevel.DEBUG, _format, _args);
		}
		#endregion

		/// <summary>
		/// Formats bytes as "[0A FF 01]". Null gives "", an offset at or past the end gives "[]",
		/// and the end is clamped: for {0A FF 01}, offset 1 and length 5 give "[FF 01]". The first
		/// in-range byte is written before the loop, so length 0 at offset 0 still gives "[0A]".
		/// </summary>
		public static string ToHexString(byte[] _src, int _offset, int _len)
		{
			if (_src == null)
				return "";
			if (_offset >= _src.Length)
				return "[]";
			int start = _offset;
			int end = _offset + _len;
			if (end > _src.Length)
				end = _src.Length;
			string hex = String.Format("[{0:X2}", _src[start++]);
			while (start < end)
			{
				hex += String.Format(" {0:X2}", _src[start++]);
			}
			hex += "]";
			return hex;
		}
	}
	#endregion
}
