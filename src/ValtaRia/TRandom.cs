using System;

namespace ValtaRia
{
    public class TRandom
    {
        private const string Digits = "0123456789";

        private static Random random = new Random();

        /// <summary>
        /// GetAlphaNum and the first character of GetFileUrl use only the first 36 characters of
        /// this string, so it must hold at least 36.
        /// </summary>
        private static readonly string chars = ResourceStrings.LookupString(134719);

        /// <summary>
        /// max is exclusive and must not be negative; GetInt(0) returns 0.
        /// </summary>
        public static int GetInt(int max)
        {
            return random.Next(max);
        }

        /// <summary>
        /// NextBytes fills every byte, so any uint from 0 to uint.MaxValue can be returned.
        /// </summary>
        public static uint GetUInt()
        {
            byte[] array = new byte[4];
            random.NextBytes(array);
            return BitConverter.ToUInt32(array, 0);
        }

        public static int GetInt(int min, int max)
        {
            // min is inclusive and max is exclusive; max less than min throws.
            return random.Next(min, max);
        }

        public static ulong GetULong()
        {
            byte[] array = new byte[8];
            random.NextBytes(array);
            return BitConverter.ToUInt64(array, 0);
        }

        /// <summary>
        /// Negative values are as likely as positive ones.
        /// </summary>
        public static long GetLong()
        {
            byte[] array = new byte[8];
            random.NextBytes(array);
            return BitConverter.ToInt64(array, 0);
        }

        public static double GetDouble()
        {
            return random.NextDouble();
        }

        public static string GetFileUrl(int width)
        {
            char[] array = new char[width];
            // width must be at least 1; with width 0, the array is empty and this index throws.
            array[0] = chars[random.Next(36)];
            int num = chars.Length;
            for (int i = 1; i < width; i++)
            {
                array[i] = chars[random.Next(num)];
            }
            return new string(array);
        }

        public static string GetAlphaNum(int width)
        {
            char[] array = new char[width];
            for (int i = 0; i < width; i++)
            {
                array[i] = chars[random.Next(36)];
            }
            return new string(array);
        }

        public static string GetDigits(int width)
        {
            char[] array = new char[width];
            for (int i = 0; i < width; i++)
            {
                // The digit string is looked up again for each character and must hold at least 10
                // characters.
                array[i] = ResourceStrings.LookupString(134856)[random.Next(10)];
            }
            return new string(array);
        }

        public static string GetStr256(int width)
        {
            char[] array = new char[width];
            for (int i = 0; i < width; i++)
            {
                // Codes range over 0–255, so control characters can appear.
                array[i] = (char)random.Next(256);
            }
            return new string(array);
        }

        public static byte[] GetBytes(int width)
        {
            byte[] array = new byte[width];
            random.NextBytes(array);
            return array;
        }
    }
}
