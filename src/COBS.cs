/*
 * Converts byte lists to and from a zero-free form: Stuff splits the input at zeros into blocks,
 * each led by its length plus one. Stuff always closes a final block, so decoding yields one extra
 * trailing zero, which Unstuff drops. For example, [11 00 22] stuffs to [02 11 02 22], and that
 * unstuffs to [11 00 22 00] before the last byte is removed.
 */
using System;
using System.Collections.Generic;

namespace pelmeDex
{
    public static class COBS
    {
        public static List<byte> Unstuff(List<byte> CodedBytes)
        {
            int Index = 0;
            int NBytes = CodedBytes.Count;
            List<byte> ret = new List<byte>();

            while (Index < NBytes)
            {
                int TempByte = CodedBytes[Index];
                Index += 1;
                for (int i = 1; i < TempByte; i++)
                {
                    ret.Add(CodedBytes[Index]);
                    Index += 1;
                }

                // Code 0xFF marks a full 254-byte block that was not ended by a zero, so no zero
                // is added.
                if (TempByte < 0xFF && TempByte != 0)
                {
                    ret.Add(0);
                }
            }
            ret.RemoveAt(ret.Count - 1);
            return ret;
        }

        public static List<byte> Stuff(List<byte> src)
        {
            List<byte> result = new List<byte>();
            List<byte> block = new List<byte>();

            Action endBlock = () => {
                result.Add((byte)(block.Count + 1));
                result.AddRange(block);
                block.Clear();
            };

            foreach (var b in src)
            {
                if (b == 0)
                {
                    endBlock();
                }
                else
                {
                    block.Add(b);
                    // Capping a block at 254 bytes keeps its code byte, the count plus one, at
                    // 0xFF or below.
                    if (block.Count == 254)
                    {
                        endBlock();
                    }
                }
            }
            endBlock();

            return result;
        }
    }
}
