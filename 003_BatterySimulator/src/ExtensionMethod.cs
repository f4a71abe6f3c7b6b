/*
 * Static helpers for the message code: array concatenation, a polling dequeue, bit and bool
 * conversions, big-endian 16-bit reads, float assembly from bytes, and mapping a baud-rate label
 * to a number. The polling dequeue can only be cancelled through the shared static token.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;

namespace BatterySimulator;
public static class ExtensionMethod
{
    /// <summary>
    /// Shared by every TryDequeueCpuFriendly call. While it holds its default value it never
    /// requests cancellation, so the wait lasts until an item arrives.
    /// </summary>
    public static CancellationToken token;
    public static byte[] Combine(byte[] a1, byte[] a2)
    {
        // The result length is the sum of the inputs. An empty input just contributes nothing.
        byte[] array = new byte[a1.Length + a2.Length];
        System.Array.Copy(a1, 0, array, 0, a1.Length);
        System.Array.Copy(a2, 0, array, a1.Length, a2.Length);
        return array;
    }

    public static byte[] Combine(byte[] a1, byte[] a2, byte[] a3)
    {
        byte[] array = new byte[a1.Length + a2.Length + a3.Length];
        System.Array.Copy(a1, 0, array, 0, a1.Length);
        System.Array.Copy(a2, 0, array, a1.Length, a2.Length);
        System.Array.Copy(a3, 0, array, a1.Length + a2.Length, a3.Length);
        return array;
    }

    // ConcurrentQueue extension methods
    internal static void AddRange<T>(this ConcurrentQueue<T> queue, System.Collections.Generic.IEnumerable<T> enu)
    {
        try
        {
            foreach (T item in enu)
            {
                queue.Enqueue(item);
            }
        }
        catch (System.Exception)
        {
            // Items enqueued before the failure stay in the queue.
            Debugger.Break();
        }
    }

    internal static T TryDequeueCpuFriendly<T>(this ConcurrentQueue<T> queue)
    {
        try
        {
            T result;
            // Polls about once per millisecond instead of spinning, and checks the token after
            // each sleep.
            while (!queue.TryDequeue(out result))
            {
                Thread.Sleep(1);
                if (token.IsCancellationRequested)
                    token.ThrowIfCancellationRequested();
            }

            return result;

        }
        catch (System.Exception)
        {
            throw;
        }
    }

    internal static bool[] ConvertByteToBoolArray(byte b)
    {
        try
        {
            // Index i first receives bit i. The reverse below then puts the most significant bit
            // first, so 0x01 ends with only the last element true.
            bool[] result = new bool[8];

            for (int i = 0; i < 8; i++)
            {
                result[i] = (b & (1 << i)) != 0;
            }

            Array.Reverse(result);

            return result;
        }
        catch (System.Exception ex)
        {

            Console.WriteLine(ex);
            throw;
        }
    }
    internal static ushort ConvertByteArrayToUint16(byte[] byteArray)
    {
        try
        {
            // Reverses the caller's array in place, so the caller's bytes stay reversed
            // afterwards. On a little-endian machine this reads big-endian: {0x01, 0x02} gives
            // 0x0102, which is 258.
            Array.Reverse(byteArray);
            return BitConverter.ToUInt16(byteArray, 0);
        }
        catch (System.Exception ex)
        {
            Console.WriteLine(ex);
            throw;
        }
    }

    internal static short ConvertByteArrayToInt16(byte[] byteArray)
    {
        try
        {
            Array.Reverse(byteArray);
            return BitConverter.ToInt16(byteArray, 0);
        }
        catch (System.Exception ex)
        {
            Console.WriteLine(ex);
            throw;
        }
    }

    internal static byte BoolArrayToByte(this bool[] boolArray)
    {  
        // Element 0 maps to bit 7, so {true, false, ...} gives 0x80. Arrays longer than 8 OR every
        // group of 8 into the same single byte.
        if (boolArray.Length % 8 != 0)
        {
            throw new ArgumentException("The boolean array length must be a multiple of 8.");
        }
        byte result = 0;
        for (int i = 0; i < boolArray.Length; i++)
        {
            if (boolArray[i])
            {
                result |= (byte)(1 << (7 - (i % 8)));
            }
        }
        
        return result;
    }
    
    internal static float ConvertByteToFloat(byte byte1 = 0, byte byte2 = 0, byte byte3 = 0, byte byte4 = 0)
    {
        try
        {
            // The bytes are read in machine byte order, and omitted arguments count as 0.
            return BitConverter.ToSingle(new byte[] { byte1, byte2, byte3, byte4 }, 0);
        }
        catch (System.Exception ex)
        {
            Console.WriteLine(ex);
            throw;
        }
    }

    public static int FindBaudRateValue(this string selectedBaudRateValue)
    {
        try
        {
            // Matches by substring. Any other label returns 1000, and a null label throws
            // NullReferenceException, which is logged and rethrown.
            if (selectedBaudRateValue.Contains("125 KBit"))
                return 125;
            else if (selectedBaudRateValue.Contains("250 KBit"))
                return 250;
            else if (selectedBaudRateValue.Contains("500 KBit"))
                return 500;
            else return 1000;
        }
        catch (System.Exception ex)
        {
            Console.WriteLine(ex);
            throw;
        }
    }
}
