/*
 * Builds ORION and ORIONPRO event messages and passes them to the two console printers, C2000PRN
 * and C2000PRNPRO. Each test checks the fixed-width row that comes back by slicing it at column
 * offsets. The printers keep state between calls: a header goes before the first printed row and
 * again after 51 printed rows. Messages that give no row return an empty string, and a keep-alive
 * returns the blank template line. ToBytes converts a row to code page 866 for the printer port.
 */
using System;
using Orion;
using Xunit;

namespace OrionTests
{
    /// <summary>The console printer rows: C2000PRN (ORION events) and C2000PRNPRO (ORIONPRO events).</summary>
    public class PrinterTests
    {
        /// <summary>
        /// The printer reads every column from the tab-separated EventText of an ORION EVENT
        /// message, so the tests only need to vary this one string.
        /// </summary>
        static Message OrionEvent(string text)
        {
            Message msg = new Message(MessageType.MESSAGE_ARM_ORION);
            msg.Set("OrionType", (uint)ORIONMessage.TYPE.EVENT);
            msg.Set("EventText", text);
            return msg;
        }

        /// <summary>
        /// The first row from a new printer carries HeaderLines in front of it, so the header is
        /// cut off here and the column offsets below index the row itself.
        /// </summary>
        static string Row(C2000PRN prn, string text)
        {
            string row = prn.ToC2000PRN(OrionEvent(text));
            return row.StartsWith(C2000PRN.HeaderLines) ? row.Substring(C2000PRN.HeaderLines.Length) : row;
        }

        [Fact]
        public void OrionRowsForEachShape()
        {
            C2000PRN prn = new C2000PRN();
            string row = Row(prn, "Обрыв шлейфа\t12\tСклад\tПароль 5");
            // A row has exactly the template's width, so each column sits at a fixed offset: the
            // event name at 16 (16 wide), then device/loop, zone, zone name and password from 33
            // onward.
            Assert.Equal(C2000PRN.TemplateLine.Length, row.Length);
            Assert.Equal("ОБРЫВ ШС        ", row.Substring(16, 16));
            // With no device field the device/loop column reads "  0 C0". Zone 12 and its name
            // fill the next two columns, and the text "Пароль 5" becomes "№ ПАРОЛЯ: 5".
            Assert.Equal("  0 C0 |  12|Склад           |№ ПАРОЛЯ: 5     |", row.Substring(33, 47));

            // The "Прибор 140" and "ШС 1" fields give 140/1 even though a "1/2" pair is also
            // present; 3 lands in the zone column.
            Assert.Equal("140/1  |   3|", Row(prn, "Восст. снятого ШС\t1/2\t3\tШС 1\tПрибор 140").Substring(33, 13));
            Assert.Equal(" 85/3  |    |", Row(prn, "Взятие зоны охраны\t85/3\tЗона").Substring(33, 13));
            Assert.Equal("  0/1  |   7|", Row(prn, "Невзятие\t0/1\t7\tx").Substring(33, 13));
            // Again the named fields win over the "5/6" pair: device 39, loop 2. With no zone
            // field the zone column stays blank.
            Assert.Equal(" 39/2  |    |", Row(prn, "Запрос на снятие\t5/6\tШС 2\tПрибор 39").Substring(33, 13));
            // An event with no password field prints "НЕТ" in the password column at offset 63.
            Assert.Equal("№ ПАРОЛЯ: НЕТ   ", Row(prn, "Тихая тревога\t4\tВход").Substring(63, 16));
        }

        [Fact]
        public void OrionUnknownTextOrShapePrintsNothing()
        {
            C2000PRN prn = new C2000PRN();
            // These inputs all give "" and no printed row: an unknown event text, a zone that is
            // not a number, an ORION message that is not an EVENT, and a non-message type.
            Assert.Equal("", prn.ToC2000PRN(OrionEvent("Нечто\t12\tСклад")));
            Assert.Equal("", prn.ToC2000PRN(OrionEvent("Обрыв шлейфа\tabc\tСклад")));
            Message ack = new Message(MessageType.MESSAGE_ARM_ORION);
            ack.Set("OrionType", (uint)ORIONMessage.TYPE.CLIENT_ACK);
            Assert.Equal("", prn.ToC2000PRN(ack));
            Assert.Equal("", prn.ToC2000PRN(new Message(MessageType.NOTIFICATION_DRV_ORION)));
            // nothing printed, so the first real row still gets the header
            Assert.StartsWith(C2000PRN.HeaderLines, prn.ToC2000PRN(OrionEvent("Обрыв шлейфа\t12\tСклад")));
        }

        [Fact]
        public void HeaderBeforeFirstRowAndAfterFiftyOneRows()
        {
            C2000PRN prn = new C2000PRN();
            // Each keep-alive returns only the template line and does not count as a printed row.
            // The header therefore lands on event rows 0 and 51 despite the 51 keep-alives in
            // between.
            for (int i = 0; i < 53; i++)
            {
                Assert.Equal(C2000PRN.TemplateLine, prn.ToC2000PRN(new Message(MessageType.KEEP_ALIVE_ORION)));
                bool header = prn.ToC2000PRN(OrionEvent("Обрыв шлейфа\t12\tСклад")).StartsWith(C2000PRN.HeaderLines);
                Assert.True(header == (i == 0 || i == 51), "row " + i);
            }
        }

        /// <summary>
        /// ORIONPRO events carry their fields as separate strings rather than in one text. A null
        /// person leaves IDPERSON unset.
        /// </summary>
        static Message ProEvent(int code, string person)
        {
            Message msg = new Message(MessageType.MESSAGE_ARM_ORION);
            msg.Set("EVENT", code.ToString());
            msg.Set("ADDRDEVICE", "12");
            msg.Set("ADDRELEMENT", "3");
            msg.Set("INDEXOBJECT", "45");
            if (person != null) msg.Set("IDPERSON", person);
            return msg;
        }

        [Fact]
        public void ProRowsByEventCode()
        {
            C2000PRNPRO prn = new C2000PRNPRO();
            string first = prn.ToC2000PRN(ProEvent(0x18, "7"));
            Assert.StartsWith(C2000PRNPRO.HeaderLines, first);
            string row = first.Substring(C2000PRNPRO.HeaderLines.Length);
            // Event code 0x18 prints "ВЗЯТ ШС", device 12, element 3 and object 45, and the row
            // ends with CRLF.
            Assert.Equal("|ВЗЯТ ШС         | 12 3  |  45|                |№ ПАРОЛЯ: 7     |\r\n", row.Substring(15));
            Assert.Equal("№ ПАРОЛЯ: НЕТ   ", prn.ToC2000PRN(ProEvent(0xF2, null)).Substring(63, 16));
            row = prn.ToC2000PRN(ProEvent(0x03, "7"));
            Assert.Equal("ТРЕВОГА         ", row.Substring(16, 16));
            // For this alarm code the password column is left blank even though IDPERSON is set.
            Assert.Equal("                ", row.Substring(63, 16));
            // Unlike C2000PRN, an unknown code still prints a row, labelled "НЕОПР.СОБЫТИЕ".
            Assert.Equal("НЕОПР.СОБЫТИЕ   ", prn.ToC2000PRN(ProEvent(999, null)).Substring(16, 16));
            Assert.Equal("ПОЖАР           ", prn.ToC2000PRN(ProEvent(0x109, null)).Substring(16, 16));
            Assert.Equal(C2000PRNPRO.TemplateLine, prn.ToC2000PRN(new Message(MessageType.KEEP_ALIVE_ORION)));
            Assert.Equal("", prn.ToC2000PRN(new Message(MessageType.DEBUG_DRV_ORION)));
        }

        [Fact]
        public void RowsAreCodePage866()
        {
            // Cyrillic letters and "№" each become a single byte, so a row's byte count equals its
            // character count.
            Assert.Equal(new byte[] { 0x8F, 0x8E, 0x86, 0x80, 0x90, 0x7C, 0xFC }, new C2000PRN().ToBytes("ПОЖАР|№"));
            Assert.Equal(new byte[] { 0x8E, 0xA1, 0x0D, 0x0A }, new C2000PRNPRO().ToBytes("Об\r\n"));
        }
    }
}
