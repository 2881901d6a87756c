/*
 * Computes a table-driven CRC-32 checksum of a byte array and returns it as a number, a byte array
 * or a hex string.
 */
using System.Linq;
using System;
using System.Text;


public static class Crc32
{
    static readonly uint[] Table;

    static Crc32()
    {
        Table = new uint[256];

        for (uint i = 0; i < Table.Length; i++)
        {
            var item = i;
            for (int j = 8; j > 0; j--)
            {
                if ((item & 1) == 1)
                    item = (item >> 1) ^ 0xEDB88320;
                else
                    item = item >> 1;
            }
            Table[i] = item;
        }
    }

    public static uint Compute(byte[] bytes)
    {
        // The register starts at all ones and is complemented at the end, so an empty array gives
        // 0, shown as "00000000".
        var result = uint.MaxValue;

        foreach (var bite in bytes)
        {
            var index = (byte)((result & 0xff) ^ bite);
            result = (result >> 8) ^ Table[index];
        }

        return ~result;
    }

    public static byte[] ComputeToBytes(byte[] bytes)
    {
        // Reversing BitConverter's output puts the most significant byte first on little-endian
        // machines.
        return BitConverter.GetBytes(Compute(bytes)).Reverse().ToArray();
    }

    public static string ComputeToString(byte[] bytes)
    {
        return BitConverter.ToString(ComputeToBytes(bytes)).Replace("-", string.Empty);

    }
}
