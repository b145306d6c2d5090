using System;
using System.Text;

namespace SELVARIX.Weld.Base
{
    /// <summary>
    /// Provides conversion for simple types between base 10 and a higher numbered base. 
    /// Acceptable base values are 2 through the length of chars in encodingString
    /// </summary>
    public static class Encoder
    {
        #region Variables/Accessors
        /// <summary>
        /// 62 symbols, case-sensitive: for bases up to 36 only upper-case letters parse, and
        /// lower-case ones start at digit 36.
        /// </summary>
        static string encodingString          = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";
        static char[] encodingChars           = encodingString.ToCharArray();
        #endregion //**** Variables/Accessors
        static string _encodeToString(ulong data, int width, byte Base = 36, bool Padding = true)
        {
            StringBuilder output             = new StringBuilder();
            // The do-while emits "0" for zero instead of an empty string.
            do
            {
                output.Insert(0, encodingChars[data % Base].ToString());
                data          /= Base;
            } while (data != 0);
            if (Padding)
                return output.ToString().PadLeft(width,'0');
            return output.ToString();
        }
        static bool _tryParse(string source, out byte result, byte Base = 36)
        {
            result              = 0;
            try
            {
                if (String.IsNullOrEmpty(source))
                    return false;
                char[] raw = source.ToCharArray();
                Array.Reverse(raw); 
                int tmp;
                for (int i = 0; i < raw.Length; i++)
                {
                    tmp             = encodingString.IndexOf(raw[i]);
                    if (tmp < 0 || tmp >= Base)
                        return false;
                    result = checked((byte)(result + (ulong)tmp * (ulong)Math.Pow(Base, i)));
                }
                return true;
            }
            catch (Exception) { return false; }
        }
        static int _getWidth(byte bits, byte Base)
        {
            // Width is the digit count of the largest value with that many bits: 8 bits is 255,
            // which is "73" in base 36 and "11111111" in base 2.
            int width = _encodeToString(ulong.MaxValue >> (64 - bits), 0, Base, false).Length;
            return width;
        }

        /// <summary>
        /// Convert a given value to a string using the provided base.
        /// </summary>
        public static string Encode(this byte value, byte Base = 36, bool Padding = true)
        {
            return _encodeToString(value,_getWidth(8,Base),Base,Padding);
        }

        /// <summary>
        /// Convert a given value to a string using the provided base.
        /// </summary>
        public static string Encode(this short value, byte Base = 36, bool Padding = true)
        {
            // Signed values encode as their unsigned bit pattern, so (short)-1 in base 16 is
            // "FFFF"; the matching TryParse casts back.
            return _encodeToString((ushort)value, _getWidth(16, Base), Base, Padding);
        }


        /// <summary>
        /// Convert a given value to a string using the provided base.
        /// </summary>
        public static string Encode(this ushort value, byte Base = 36, bool Padding = true)
        {
            return _encodeToString(value, _getWidth(16, Base), Base, Padding);
        }

        /// <summary>
        /// Convert a given value to a string using the provided base.
        /// </summary>
        public static string Encode(this int value, byte Base = 36, bool Padding = true)
        {
            return _encodeToString((uint)value, _getWidth(32, Base), Base, Padding);
        }

        /// <summary>
        /// Convert a given value to a string using the provided base.
        /// </summary>
        public static string Encode(this uint value, byte Base = 36, bool Padding = true)
        {
            return _encodeToString(value, _getWidth(32, Base), Base, Padding);
        }
        /// <summary>
        /// Convert a given value to a string using the provided base.
        /// </summary>
        public static string Encode(this long value, byte Base = 36, bool Padding = true)
        {
            // Odd bases are raised to the next even one for 64-bit values; TryParse for ulong does
            // the same, so an odd base still round-trips between the two.
            if (Base % 2 == 1)
                Base++;
            return _encodeToString((ulong)value, _getWidth(64, Base), Base, Padding);
        }
        /// <summary>
        /// Convert a given value to a string using the provided base.
        /// </summary>
        public static string Encode(this ulong value, byte Base = 36, bool Padding = true)
        {
            if (Base % 2 == 1)
                Base++;
            return _encodeToString(value, _getWidth(64, Base), Base, Padding);
        }
        /// <summary>
        /// Convert a given value to a string using the provided base.
        /// </summary>
        /// <param name="guid">The guid to encode.</param>
        /// <param name="Base">The base to encode to.</param>
        /// <returns></returns>
        public static string Encode(this Guid guid, byte Base = 36)
        {

            // Each half is padded to the full 64-bit width, 13 digits in base 36, giving 27
            // characters with the dot. BitConverter uses the machine's byte order both here and in
            // TryParse.
            byte[] GUID    = guid.ToByteArray();
            ulong A        = BitConverter.ToUInt64(GUID, 0);
            ulong B        = BitConverter.ToUInt64(GUID, 8);

            return Encode(A,Base) + "." + Encode(B,Base);
        }

        /// <summary>
        /// Attempt to convert a string to base 10.
        /// </summary>
        public static bool TryParse(string source, out byte result, byte Base = 36)
        {
            result             = 0;
            try
            {
                if (String.IsNullOrEmpty(source))
                    return false;
                char[] raw = source.ToCharArray();
                // Reversed so each character's index equals the power of Base it stands for;
                // leading zeros from padding add nothing.
                Array.Reverse(raw); 
                int tmp;
                for (int i = 0; i < raw.Length; i++)
                {
                    tmp             = encodingString.IndexOf(raw[i]);
                    if (tmp < 0 || tmp >= Base)
                        return false;
                    // The checked narrowing makes values past the type fail instead of wrapping:
                    // base 36 "73" is 255, "74" is 256 and returns false.
                    result = checked((byte)(result + (ulong)tmp * (ulong)Math.Pow(Base, i)));
                }
                return true;
            }
            catch (Exception) { return false; }
        }
        /// <summary>
        /// Attempt to convert a string to base 10.
        /// </summary>
        public static bool TryParse(string source, out short result, byte Base = 36)
        {
            ushort tmpResult;
            if (TryParse(source, out tmpResult, Base))
            {
                // The unsigned result is reinterpreted, so "FFFF" in base 16 gives -1.
                result = (short)tmpResult;
                return true;
            }
            result = 0;
            return false;
        }
        /// <summary>
        /// Attempt to convert a string to base 10.
        /// </summary>
        public static bool TryParse(string source, out ushort result, byte Base = 36)
        {
            result = 0;
            try
            {
                if (String.IsNullOrEmpty(source))
                    return false;
                char[] raw = source.ToCharArray();
                Array.Reverse(raw); 
                int tmp;
                for (int i = 0; i < raw.Length; i++)
                {
                    tmp = encodingString.IndexOf(raw[i]);
                    if (tmp < 0 || tmp >= Base)
                        return false;
                    result = checked((ushort)(result + (ulong)tmp * (ulong)Math.Pow(Base, i)));
                }
                return true;
            }
            catch (Exception) { return false; }
        }
        /// <summary>
        /// Attempt to convert a string to base 10.
        /// </summary>
        public static bool TryParse(string source, out int result, byte Base = 36)
        {
            uint tmpResult;
            if (TryParse(source, out tmpResult, Base))
            {
                result = (int)tmpResult;
                return true;
            }
            result = 0;
            return false;
        }
        /// <summary>
        /// Attempt to convert a string to base 10.
        /// </summary>
        public static bool TryParse(string source, out uint result, byte Base = 36)
        {
            result = 0;
            try
            {
                if (String.IsNullOrEmpty(source))
                    return false;
                char[] raw = source.ToCharArray();
                Array.Reverse(raw); 
                int tmp;
                for (int i = 0; i < raw.Length; i++)
                {
                    tmp = encodingString.IndexOf(raw[i]);
                    if (tmp < 0 || tmp >= Base)
                        return false;
                    result = checked((uint)(result + (ulong)tmp * (ulong)Math.Pow(Base, i)));
                }
                return true;
            }
            catch (Exception) { return false; }
        }
        /// <summary>
        /// Attempt to convert a string to base 10.
        /// </summary>
        public static bool TryParse(string source, out long result, byte Base = 36)
        {
            ulong tmpResult;
            if (TryParse(source, out tmpResult, Base))
            {
                result = (long)tmpResult;
                return true;
            }
            result = 0;
            return false;
        }
        /// <summary>
        /// Attempt to convert a string to base 10.
        /// </summary>
        public static bool TryParse(string source, out ulong result, byte Base = 36)
        {
            result = 0;
            try
            {
                // Same even-base adjustment as Encode for 64-bit values.
                if (Base % 2 == 1) Base++;
                if (String.IsNullOrEmpty(source))
                    return false;
                char[] raw = source.ToCharArray();
                Array.Reverse(raw); 
                int tmp;
                for (int i = 0; i < raw.Length; i++)
                {
                    tmp = encodingString.IndexOf(raw[i]);
                    if (tmp < 0 || tmp >= Base)
                        return false;
                    result = checked(result + (ulong)tmp * (ulong)Math.Pow(Base, i));
                }
                return true;
            }
            catch (OverflowException) { return false; }
            catch { return false; }
        }
        /// <summary>
        /// Attempt to convert a string to base 10.
        /// </summary>
        public static bool TryParse(string baseString, out Guid result, byte Base = 36)
        {
            result = Guid.Empty;
            try
            {
                if (Base % 2 == 1) Base++;
                int index = 0;
                ulong tmpResult;
                // Find the . seperator
                int dotOccurance = baseString.IndexOf(".");
                byte[] guidBytes = new byte[16];

                // Without a dot IndexOf gives -1 and Substring throws, as does a null string; both
                // end as false. A second dot fails as an invalid digit.
                if (TryParse(baseString.Substring(0, dotOccurance), out tmpResult, Base))
                {
                    // Bytes go back in the order Encode read them: first half to bytes 0-7, second
                    // to 8-15.
                    byte[] tmpBytes = BitConverter.GetBytes(tmpResult);
                    for (; index < 8; index++)
                        guidBytes[index] = tmpBytes[index];

                    if (TryParse(baseString.Substring(dotOccurance + 1), out tmpResult, Base))
                    {
                        tmpBytes = BitConverter.GetBytes(tmpResult);
                        for (; index < 16; index++)
                            guidBytes[index] = tmpBytes[index - 8];
                        result = new Guid(guidBytes);
                        return true;
                    }
                }
            }
            catch(Exception) { }
            return false;
        }
    }
}
