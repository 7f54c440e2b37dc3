/*
 * Defines result codes as uint constants, each built as a category base plus a small offset. Most
 * codes carry a ResultCodeTextAttribute holding readable text. GetCodeName and GetCodeText map a
 * value back to its field name or that text by reflecting over the class's public static uint
 * fields. For example, ModuleStatus_Connected is 0x40001000 + 30 = 0x4000101E.
 */
namespace Orion {

	using System;
	using System.Reflection;
	using System.Runtime.InteropServices;

	// Summary:
	//	Класс для работы с кодами результатов (используется в
	//	COM и .NET)
	[ClassInterface(ClassInterfaceType.AutoDual)]
	public static class ResultCode {
		/// <summary>
		/// Restricted to fields, because the lookups read it only from the code constants.
		/// </summary>
		[AttributeUsage(AttributeTargets.Field)]
		public class ResultCodeTextAttribute : Attribute {
			private readonly string _text;

			public ResultCodeTextAttribute(string text) {
				_text = text;
			}

			public string Text {
				get { return _text; }
			}
		}

		[ResultCodeText("Ошибка")]
		public const uint Fail = 0xFFFFFFFF;

		[ResultCodeText("Успешное выполнение")]
		public const uint Success = 0x00000000;

		/// <summary>
		/// These bases have no text attribute, so GetCodeText returns an empty string for them,
		/// while GetCodeName still finds their names.
		/// </summary>
		public const uint UserSuccessCode = 0x00001000;
		public const uint UserInfoCode = 0x40001000;
		public const uint UserWarningCode = 0x80001000;
		public const uint UserErrorCode = 0xC0010000;

		[ResultCodeText("СОМ порт открыт")]
		public const uint ModuleStatus_COMPortOpen = UserInfoCode + 20;

		[ResultCodeText("СОМ порт закрыт")]
		public const uint ModuleStatus_COMPortClosed = UserInfoCode + 21;

		[ResultCodeText("СОМ порты открыты")]
		public const uint ModuleStatus_COMPortsOpen = UserInfoCode + 25;

		[ResultCodeText("СОМ порты закрыты")]
		public const uint ModuleStatus_COMPortsClosed = UserInfoCode + 26;

		[ResultCodeText("Установлено TCPIP соединение")]
		public const uint ModuleStatus_Connected = UserInfoCode + 30;

		[ResultCodeText("TCPIP соединение разорвано")]
		public const uint ModuleStatus_Disconnected = UserInfoCode + 31;

		[ResultCodeText("Подписан на прием сообщений")]
		public const uint ModuleStatus_Subscribed = UserInfoCode + 35;

		[ResultCodeText("Отписан от рассылки")]
		public const uint ModuleStatus_Unsubscribed = UserInfoCode + 36;

		[ResultCodeText("Модуль уже запущен")]
		public const uint Module_AlreadyStarted = UserInfoCode + 50;

		[ResultCodeText("Сообщение не доставлено")]
		public const uint Message_Undelivered = UserErrorCode + 36;

		[ResultCodeText("Ошибка открытия COM порта")]
		public const uint Module_CanNotOpenPort = UserErrorCode + 1;

		[ResultCodeText("Ошибка запуска модуля")]
		public const uint Module_StartError = UserErrorCode + 51;

		[ResultCodeText("Ошибка при отправке сообщения")]
		public const uint Message_SendError = UserErrorCode + 52;

		[ResultCodeText("Ошибка установки соединения")]
		public const uint Message_ConnectError = UserErrorCode + 53;

		[ResultCodeText("Закончилось время жизни сообщения")]
		public const uint Message_LifeTimeOut = UserErrorCode + 59;

		[ResultCodeText("Переполнение буфера исходящих сообщений")]
		public const uint Message_SendBufferOverflow = UserErrorCode + 60;

		[ResultCodeText("Старт")]
		public const uint Module_Started = UserSuccessCode + 50;
		[ResultCodeText("Остановка")]
		public const uint Module_Stopped = UserSuccessCode + 51;
		[ResultCodeText("Сообщение доставлено")]
		public const uint Message_Delivered = UserSuccessCode + 1;
		[ResultCodeText("Сообщение отправлено")]
		public const uint Message_Sent = UserSuccessCode + 3;

		/// <summary>
		/// Constants are public static literal fields, so GetFields returns them and GetValue(null)
		/// yields their values. An unknown code returns an empty string.
		/// </summary>
		public static string GetCodeName(uint code) {
			FieldInfo[] fields = typeof(ResultCode).GetFields(BindingFlags.Static | BindingFlags.Public);
			foreach (FieldInfo field in fields) {
				// Skips public static fields of other types, so the cast below cannot fail.
				if (field.FieldType != typeof(uint))
					continue;
				if ((uint)field.GetValue(null) == code)
					return field.Name;
			}
			return "";
		}
		/// <summary>
		/// Walks the same fields as GetCodeName but considers only those carrying the attribute.
		/// The first one whose value equals the code supplies the text, and an unknown or untagged
		/// code returns an empty string.
		/// </summary>
		public static string GetCodeText(uint code) {
			FieldInfo[] fields = typeof(ResultCode).GetFields(BindingFlags.Static | BindingFlags.Public);
			foreach (FieldInfo field in fields) {
				if (field.FieldType != typeof(uint))
					continue;
				object[] attributes = field.GetCustomAttributes(typeof(ResultCodeTextAttribute), true);
				if (attributes == null || attributes.Length == 0)
					continue;
				if ((uint)field.GetValue(null) == code)
					return ((ResultCodeTextAttribute)attributes[0]).Text;
			}
			return "";
		}

	}

}
