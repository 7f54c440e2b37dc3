/*
 * Formats Orion alarm events as fixed-width rows of a printed event table and encodes the rows as
 * bytes. ToC2000PRN copies TemplateLine and fills its cells with several values: the current time,
 * a 16-character label chosen from the numeric EVENT parameter, the device, element and section
 * numbers, and the user number for arm and disarm events. AddHeader then puts the column header in
 * front whenever the shared RowCounter runs out. ToBytes encodes the finished text. Separately,
 * GetMsgV12xType classifies SStr field lists, and GetC2000Text maps event descriptions to labels
 * through the MessagesV12x table.
 */
using System;
using System.Text;
using Dalvatec.Util;

namespace Orion
{
	public class C2000PRNPRO : IC2000PRN
	{
		/// <summary>
		/// Rows left before the next header. It starts at 0 so the first event row gets a header,
		/// and setting it back to 0 forces a header on the next event.
		/// </summary>
		public int RowCounter = 0;
		/// <summary>
		/// Three 80-character lines whose column borders match TemplateLine, so each label sits
		/// above the cell that ToC2000PRN fills.
		/// </summary>
		public const string HeaderLines =	"|------------------------------------------------------------------------------|\r\n"
											+ "| Дата   Время |   Событие      |Прибор |Раздел (№ и название)|  Пользователь  |\r\n"
											+ "|------------------------------------------------------------------------------|\r\n";
		/// <summary>
		/// Cell interiors lie at offsets 1–14 (time), 16–31 (event), 33–39 (device and element),
		/// 41–44 and 46–61 (section number and name) and 63–78 (user). Moving a border means
		/// changing the offsets that ToC2000PRN passes to SStr.
		/// </summary>
		public const string TemplateLine =	"|              |                |       |    |                |                |\r\n";
		public const int MaxRowCounter = 50;

		#region Типы С2000М v1.2x
		/// <summary>
		/// Pairs a 16-character event label as printed (TextC2000) with a longer description
		/// (TextARM); GetC2000Text maps the description to the label.
		/// </summary>
		class MsgV12x
		{
			public string TextC2000 = "";
			public string TextARM = "";
			public MsgV12x(string _textC2000,
				string _textARM)
			{
				TextC2000 = _textC2000;
				TextARM = _textARM;
			}
		};

		static MsgV12x[] MessagesV12x = new MsgV12x[]{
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

		#endregion

		/// <summary>
		/// Classifies a field list by its count and by the shape of fields 1–4; field 0 is never
		/// read. For 3 or 4 fields, an integer field 1 gives Type1. Otherwise field 1 must contain
		/// "/" and split into two integers, which gives Type3 for 3 fields, or Type4 for 4 fields
		/// when field 2 is also an integer.
		/// </summary>
		private C2000PRNPRO.MsgV12Type GetMsgV12xType(SStr data)
		{
			switch (data.Count)
			{
				case 3:
					if (SStr.TestInt(data.GetField(1)))
						return C2000PRNPRO.MsgV12Type.Type1;
					else
					{
							SStr addr = SStr.GetFields(data.GetField(1), SStr.group_A9);
							if (addr.Count == 2)
								if (SStr.TestInt(addr.GetField(0)))
									if (SStr.TestInt(addr.GetField(1)))
										if (data.GetField(1).Contains("/"))
											return C2000PRNPRO.MsgV12Type.Type3;
					}
					break;
				case 4:
					if (SStr.TestInt(data.GetField(1)))
						return C2000PRNPRO.MsgV12Type.Type1;
					else
					{
							SStr addr = SStr.GetFields(data.GetField(1), SStr.group_A9);
							if (addr.Count == 2)
								if (SStr.TestInt(addr.GetField(0)))
									if (SStr.TestInt(addr.GetField(1)))
										if (data.GetField(1).Contains("/"))
											if (SStr.TestInt(data.GetField(2)))
												return C2000PRNPRO.MsgV12Type.Type4;

							// If the Type4 test fails, a 4-field list with "ШС n" in field 2,
							// "Прибор n" in field 3 and a "/" in field 1 is Type5, whether or not
							// field 1's parts are integers.
							SStr zone = SStr.GetFields(data.GetField(2), SStr.group_A9);
							SStr device = SStr.GetFields(data.GetField(3), SStr.group_A9);
							if (zone.GetField(0) == "ШС")
								if (SStr.TestInt(zone.GetField(1)))
									if (device.GetField(0) == "Прибор")
										if (SStr.TestInt(device.GetField(1)))
											if (data.GetField(1).Contains("/"))
												return C2000PRNPRO.MsgV12Type.Type5;
					}
					break;
				// Five fields need the same zone and device pairs in fields 3 and 4, a "/" in
				// field 1 and an integer field 2 to give Type2.
				case 5:
					SStr addrZ = SStr.GetFields(data.GetField(3), SStr.group_A9);
					SStr addrD = SStr.GetFields(data.GetField(4), SStr.group_A9);
					if (addrZ.GetField(0) == "ШС")
						if (SStr.TestInt(addrZ.GetField(1)))
							if (addrD.GetField(0) == "Прибор")
								if (SStr.TestInt(addrD.GetField(1)))
									if (data.GetField(1).Contains("/"))
										if (SStr.TestInt(data.GetField(2)))
												return C2000PRNPRO.MsgV12Type.Type2;
					break;
			};
			return C2000PRNPRO.MsgV12Type.Type0;
		}

		#region Выбор наиболее подходящего типа С2000 по ARM
		/// <summary>
		/// Exact, case-sensitive linear match on the description. The first matching entry's label
		/// is returned, and "" when nothing matches.
		/// </summary>
		private string GetC2000Text(string _textARM)
		{
			for (int i = 0; i < MessagesV12x.Length; i++)
			{
				if (_textARM == MessagesV12x[i].TextARM)
					return MessagesV12x[i].TextC2000;
			}

			return "";
		}
		#endregion

		/// <summary>
		/// Counts RowCounter down; once it drops below zero, puts HeaderLines in front of _text and
		/// refills the counter from MaxRowCounter. From 0: call 1 reaches −1 and gets the header,
		/// calls 2–51 count 49 down to 0, and call 52 gets it again, so there is one header per 51
		/// rows.
		/// </summary>
		private bool AddHeader(ref string _text)
		{
			RowCounter--;
			if (RowCounter < 0)
			{
				RowCounter = MaxRowCounter;
				_text = HeaderLines + _text;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Only MESSAGE_ARM_ORION builds an event row and advances RowCounter. Keep-alives return a
		/// blank TemplateLine, and other types return "".
		/// </summary>
		public string ToC2000PRN(Message _msg)
		{
			string text;
			switch (_msg.Type)
			{
				case MessageType.KEEP_ALIVE_ORION:
				{
					return TemplateLine;
				}
				case MessageType.MESSAGE_ARM_ORION:
				{
					text = TemplateLine;
					// EVENT is parsed as decimal text, so "37" selects case 0x25. A missing key
					// gives "" from Message.Get, and Convert.ToInt32 rejects that with a
					// FormatException.
					int eventCode = Convert.ToInt32(_msg.Get("EVENT").ToString());
					string eventType;
					switch (eventCode)
					{
						case 0x01: { eventType = "ВОССТ. 220В     "; } break;
						case 0x02: { eventType = "АВАРИЯ 220В     "; } break;
						case 0x03: { eventType = "ТРЕВОГА         "; } break;
						case 0x18: { eventType = "ВЗЯТ ШС         "; } break;
						case 0x25:
						case 0x109: { eventType = "ПОЖАР           "; } break;
						case 0x1B: { eventType = "ДВЕРЬ ВЗЛОМАНА  "; } break;
						case 0x20: { eventType = "ПРОХОД          "; } break;
						case 0x23: { eventType = "ВОССТ. ТЕХНОЛ.ШС"; } break;
						case 0x24: { eventType = "НАРУШ.ТЕХНОЛ.ШС "; } break;
						case 0x2C: { eventType = "ВНИМАНИЕ        "; } break;
						case 0x2D: { eventType = "ОБРЫВ ШС        "; } break;
						case 0x2E: { eventType = "ОБРЫВ ДПЛС      "; } break;
						case 0x2F: { eventType = "ВОССТАНОВЛ.ДПЛС "; } break;
						case 0x3A: { eventType = "ТИХАЯ ТРЕВОГА   "; } break;
						case 0x54: { eventType = "ПРОГРАММИРОВАНИЕ"; } break;
						case 0x6D: { eventType = "СНЯТ ШС         "; } break;
						case 0x4C: { eventType = "ПОВЫШ.ТЕМПЕР.   "; } break;
						case 0x4E: { eventType = "НОРМА ТЕМПЕР.   "; } break;
						case 0x75: { eventType = "ВОССТ. ЗОНЫ     "; } break;
						case 0x76: { eventType = "ТРЕВОГА ВХОДА   "; } break;
						case 0x95: { eventType = "ВЗЛОМ КОРПУСА   "; } break;
						case 0x98: { eventType = "ВОССТ.КОРПУСА   "; } break;
						case 0xA5: { eventType = "ОШИБКА ПАРАМ. ШС"; } break;
						case 0xD6: { eventType = "КОРОТКОЕ ЗАМЫКАН"; } break;
						case 0xBB: { eventType = "ОТКЛЮЧЕН ШС     "; } break;
						case 0xf3: { eventType = "ЗАПРОС ВЗЯТИЯ   "; } break;
						case 0xf4: { eventType = "ЗАПРОС СНЯТИЯ   "; } break;
						case 0xf1: { eventType = "РАЗДЕЛ ВЗЯТ     "; } break;
						case 0xf2: { eventType = "РАЗДЕЛ СНЯТ     "; } break;
						case 0xfa: { eventType = "ПОТЕРЯН ПРИБОР  "; } break;
						case 0xfb: { eventType = "ОБНАРУЖЕН ПРИБОР"; } break;
						case 0xc6: { eventType = "АВАРИЯ ПИТАНИЯ  "; } break;
						case 0xc7: { eventType = "ВОССТ. ПИТАНИЯ  "; } break;
						case 0xca: { eventType = "АВАРИЯ БАТАРЕИ  "; } break;
						case 0xc8: { eventType = "ВОССТ.БАТАРЕИ   "; } break;
						case 0xfd: { eventType = "ВКЛЮЧЕНИЕ ПУЛЬТА"; } break;
						case 0xf9: { eventType = "ПРОГРАММИРОВАНИЕ"; } break;
						case 0xd7: { eventType = "КЗ ДПЛС         "; } break;
						case 0xd9: { eventType = "ОТКЛ.ВЕТВИ RS485"; } break;
						case 0xda: { eventType = "ВСТ. ВЕТВИ RS485"; } break;
						case 0xce: { eventType = "ПОНИЖ.ТЕМПЕР.   "; } break;
						default:
						{
							eventType = "НЕОПР.СОБЫТИЕ   ";
						} break;
					}
					// The "dd.MM HH:mm:ss" stamp is exactly 14 characters (5 + 1 + 8), filling the
					// time cell. It is the time of formatting, not the message's own TimeStamp.
					SStr.ReplaceLeftAlign(ref text, DateTime.Now.ToString("dd.MM HH:mm:ss"), 1, 14);
					SStr.ReplaceLeftAlign(ref text, eventType, 16, 16);
					// Device (right-aligned in 33–35) and element (from 37) share the 7-wide
					// device cell. The section number is right-aligned in 41–44, and the name part
					// stays blank. Missing keys print empty because Get returns "".
					SStr.ReplaceRightAlign(ref text, _msg.Get("ADDRDEVICE").ToString(), 33, 3);					
					SStr.ReplaceLeftAlign(ref text, _msg.Get("ADDRELEMENT").ToString(), 37, 3);
					SStr.ReplaceRightAlign(ref text, _msg.Get("INDEXOBJECT").ToString(), 41, 4);

					// Only the codes labelled ВЗЯТ ШС, СНЯТ ШС, РАЗДЕЛ ВЗЯТ/СНЯТ and ЗАПРОС
					// ВЗЯТИЯ/СНЯТИЯ fill the user cell. The 10-character "№ ПАРОЛЯ: " prefix
					// leaves 6 of the cell's 16 characters for the number.
					switch (eventCode)
					{
						case 0x18: 
						case 0x6D: 
						case 0xF1: 
						case 0xF2: 
						case 0xF3: 
						case 0xF4:
						{
							string person = _msg.Get("IDPERSON").ToString();
							if (person != "")
								SStr.ReplaceLeftAlign(ref text, "№ ПАРОЛЯ: " + person, 63, 16);
							else
								SStr.ReplaceLeftAlign(ref text, "№ ПАРОЛЯ: НЕТ", 63, 16);
							break;
						}
					}

					// Runs last so that a due header goes in front of the finished row; the text
					// itself carries the header, so the return value is not needed.
					AddHeader(ref text);

					return text;
				}
			}
			return "";
		}

		/// <summary>
		/// Code page 866 is a single-byte Cyrillic code page, so an 80-character row plus CRLF
		/// becomes 82 bytes. A null text or an unavailable encoding returns an empty array instead
		/// of an exception.
		/// </summary>
		public byte[] ToBytes(string text)
		{
            try
            {
				return Encoding.GetEncoding(866).GetBytes(text);
            }
			catch (Exception)
			{ };

			return new byte[0];
        }

		/// <summary>
		/// Result of GetMsgV12xType; Type0 means no field layout matched.
		/// </summary>
		private enum MsgV12Type
		{
			Type0 = 0,//Ошибка интерпретации
			Type1 = 1,//Сообщения в формате С2000М v1.0 
			Type2 = 2,//СООБЩЕНИЕ О СОБЫТИИ ОТ C2000
			Type3 = 3,//СООБЩЕНИЕ ОТ РАСШИРИТЕЛЯ ШЛЕЙФОВ С2000-ШС и С2000-Ш4 
			Type4 = 4,//ИНФОРМАЦИОННОЕ СООБЩЕНИЕ АДРЕСНОГО ИЗВЕЩАТЕЛЯ, ВХОДЯЩЕГО В С2000-С2 ИЛИ КОНТРОЛЬНОЙ ПАНЕЛИ C2000 
			Type5 = 5,//ИНФОРМАЦИОННОЕ СООБЩЕНИЕ О СОБЫТИИ В ЗОНЕ ОХРАНЫ, ПРИШЕДШИЕ ОТ АДРЕСНОГО РАПИРЕ 
		}

	}

}
