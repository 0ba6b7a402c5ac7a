/*
 * Feeds bytes and ticks straight into J1939Protocol with the window sink unset, and records which
 * frames a waiting J1939Command takes. Wait clears the receiver with ticks and creates a command
 * for an identifier under a mask, Feed pushes bytes one by one, and Frame builds a 21-byte frame
 * holding the identifier. The tests put the allowed pause inside a frame at 14 ticks, show leading
 * stray bytes skipped, and show matching under an exact and a source-masked mask.
 */
using System;
using System.Collections.Generic;
using interaction_with_equipment.Equipment;
using interaction_with_equipment.Equipment.Protocol.J1939;
using Xunit;

namespace DPS_CAN_Configurator.Tests
{
    /// <summary>
    /// Сборка кадров хаба из потока байт и выбор ответа по идентификатору с маской
    /// </summary>
    public class J1939ProtocolTests
    {
        /// <summary>
        /// J1939 identifier with priority 3 in bits 26–28, PDU format 0xE6 and PDU specific 0x77;
        /// the low byte, the source address, is 0 for the tests to OR in.
        /// </summary>
        private const uint Reply = 3u << 26 | 0xE6u << 16 | 0x77u << 8;

        private static byte[] Frame(uint id)
        {
            byte[] frame = new byte[21];
            // Identifier at bytes 4–7 in BitConverter order; the other set bytes are fixed values
            // the receiver accepts, the rest stay zero.
            BitConverter.GetBytes(id).CopyTo(frame, 4);
            frame[10] = 4;
            frame[12] = 8;
            frame[13] = 0x55;
            return frame;
        }

        /// <summary>
        /// Команда, ждущая ответа; в список попадают идентификаторы принятых ею кадров
        /// </summary>
        private static List<uint> Wait(uint id, uint mask)
        {
            Link.Sinc = null; // тики и приём идут только из теста
            // Sixteen ticks exceed the 15 that break a frame below, so a partial frame left by an
            // earlier test is dropped.
            for (int i = 0; i < 16; i++) J1939Protocol.Tic();
            List<uint> taken = new List<uint>();
            // The long timeout keeps the command waiting through the whole test.
            J1939Command command = new J1939Command { ID = id, ID_Mask = mask, Timeout = 1000000 };
            // Only error-free completions count; the identifier is read back from the first four
            // bytes of b.
            command.Completion += (error, b) => { if (error == CodeError.NoneError) taken.Add(BitConverter.ToUInt32(b, 0)); };
            return taken;
        }

        private static void Feed(byte[] bytes, int from = 0, int count = -1)
        {
            // count -1 feeds to the end; e.g. Feed(f, 9, 12) feeds bytes 9–20 of a 21-byte frame.
            for (int i = from; i < (count < 0 ? bytes.Length : from + count); i++) J1939Protocol.InByte(bytes[i]);
        }

        [Fact]
        public void FrameSplitOverTwoReadsIsTakenUnlessThePauseIsTooLong()
        {
            List<uint> taken = Wait(Reply | 1, 0xFFFFFFFF);
            Feed(Frame(Reply | 1), 0, 9);
            // A 14-tick pause still joins both halves into one frame.
            for (int i = 0; i < 14; i++) J1939Protocol.Tic();
            Feed(Frame(Reply | 1), 9, 12);
            Assert.Equal(new[] { Reply | 1 }, taken);

            taken = Wait(Reply | 1, 0xFFFFFFFF);
            Feed(Frame(Reply | 1), 0, 9);
            // After 15 ticks the first half is dropped and the second half alone is no frame.
            for (int i = 0; i < 15; i++) J1939Protocol.Tic();
            Feed(Frame(Reply | 1), 9, 12);
            Assert.Empty(taken);
        }

        [Fact]
        public void FrameBehindStrayBytesIsTaken()
        {
            List<uint> taken = Wait(Reply | 1, 0xFFFFFFFF);
            // These bytes precede the frame and must not stop it being found.
            Feed(new byte[] { 0x05, 0x00, 0x00, 0x07, 0x00 });
            Feed(Frame(Reply | 1));
            Assert.Equal(new[] { Reply | 1 }, taken);
        }

        [Fact]
        public void ReplyIsMatchedByIdentifierUnderTheMask()
        {
            List<uint> unit1 = Wait(Reply | 1, 0xFFFFFFFF);
            Feed(Frame(Reply | 2));
            Assert.Empty(unit1);
            Feed(Frame(Reply | 1));
            Assert.Equal(new[] { Reply | 1 }, unit1);

            // 0x1FFFFF00 compares only bits 8–28, so any source address matches: Reply | 7 is
            // taken.
            List<uint> anyUnit = Wait(Reply, 0x1FFFFF00);
            Feed(Frame(Reply | 7));
            Assert.Equal(new[] { Reply | 7 }, anyUnit);
        }
    }
}
