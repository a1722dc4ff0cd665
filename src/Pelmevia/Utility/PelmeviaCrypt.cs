/*
 * Scrambles and unscrambles strings one character at a time. Letters, digits, space and a set of
 * punctuation are bit-rotated within 8 bits, and the rotation repeats until the result is back in
 * that set. Other characters pass through unchanged. Decrypt walks the same rotation cycle in the
 * opposite direction, so it undoes Encrypt.
 */
using System;
using System.Text;

namespace Pelmevia.Utility {
    /// <summary>
    /// A simple encrypt/decrypt using rotating ASCII bits
    /// </summary>
    public class PelmeviaCrypt
    {
		/// <summary>
		/// Is a given character a valid ASCII character?
		/// </summary>
		/// <param name="ch">the character</param>
		/// <returns>boolean</returns>
        static bool IsCharValid(char ch)
		{
			if ((ch >= 97) && (ch <= 122)) 
				return true;
			if ((ch >= 65) && (ch <= 90)) 
				return true;
			if ((ch >= 48) && (ch <= 57)) 
				return true;
			if (ch == ' ') 
				return true;
			if ("`~!@#$%^&*()_+-=[]{}|<>?:;.,".IndexOf(ch)>0) 
				return true;
			return false;
		}
        static char RotateCharBitsLeft(char ch)
		{
			int i = ch;
			// Saves bit 7 so it can wrap to bit 0. For inputs below 256 this gives an 8-bit left
			// rotation.
			int o = i & 128;
			i = i << 1;
			if (o>0)
			{
				i = i | 1;
				i = i & 255;
			}
			return (char)i;
		}

        static char RotateCharBitsRight(char ch)
		{
			int i = ch;
			// Saves bit 0 so it can wrap into bit 7, which undoes RotateCharBitsLeft for values
			// below 256.
			int o = i & 1;
			i = i >> 1;
			if (o>0)
			{
				i = i | 128;
			}
			return (char)i;
		}


		/// <summary>
		/// Encrypt a string by rotating the bits
		/// </summary>
		public static string Encrypt(string strValue)
        {
            // A null input leaves the builder empty, so null comes back as an empty string.
            StringBuilder sb = new StringBuilder(strValue);
            if (strValue != null)
            {
                for (int i = 0; i < strValue.Length; i++)
                {
                    if (IsCharValid(sb[i]))
                    {
                        sb[i] = RotateCharBitsLeft(sb[i]);
                        // Keeps rotating until the value is back in the allowed set. Example: 'A'
                        // (65) becomes 130, 5, 10, 20 and then 40, which is '(' and allowed.
                        while (!IsCharValid(sb[i]))
                        {
                            sb[i] = RotateCharBitsLeft(sb[i]);
                        }
                    }

                }
            }
            return sb.ToString();
        }


		/// <summary>
		/// Decrypt a string by rotating the bits
		/// </summary>
		public static string Decrypt(string strValue)
        {
            StringBuilder sb = new StringBuilder(strValue);
            if (strValue != null)
            {
                for (int i = 0; i < strValue.Length; i++)
                {
                    if (IsCharValid(strValue[i]))
                    {
                        sb[i] = RotateCharBitsRight(strValue[i]);
                        // Walks the cycle backwards to the previous allowed value. Example: '('
                        // (40) becomes 20, 10, 5, 130 and then 65, which is 'A'.
                        while (!IsCharValid(sb[i]))
                        {
                            sb[i] = RotateCharBitsRight(sb[i]);
                        }
                    }
                }
            }
            return sb.ToString();
        }

	}
}
