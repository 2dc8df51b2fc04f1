using System;
 
/// <summary>
/// This class converts Byte Arrays into strings and back again so
/// the data can be viewed by humans
/// </summary>
 
namespace PririDex
{
    class HexCon
    {
 
        //----------------------------------------------------------------------
        /// <summary>
        /// Converts a byte array into a string
        /// </summary>
        /// <param name="InBytes">The bytes to convert</param> 
        /// <returns>
        /// A string containing hex digits for each byte in the array, 
        /// separated by spaces
        /// </returns> 
        //---------------------------------------------------------------------- 
 
        public static string ByteToString(byte[] InBytes)
        {
            string OutClient = "";
            // Each byte becomes two uppercase hex digits and a trailing space, so { 0x0A, 0xFF }
            // gives "0A FF " and an empty array gives "".
            foreach (byte mByte in InBytes) OutClient += string.Format("{0:X2} ", mByte);
            return OutClient;
        }
 
 
 
        //----------------------------------------------------------------------
        /// <summary>
        /// Converts a string into a byte array
        /// </summary>
        /// <param name="InString">
        /// A string containing hex digits for each byte in the array, 
        /// separated by spaces
        /// </param> 
        /// <returns>Byte array</returns> 
        //----------------------------------------------------------------------
 
       
 
        public static byte[] StringToByte(string InString)
         {
         
         string[] Values = InString.Split(" ".ToCharArray());
		 // Splitting "0A FF " on spaces gives "0A", "FF" and a final empty entry, so the last
		 // element is dropped. Input is expected to end with one space, as ByteToString produces.
		 byte[] ByteArray = new byte[Values.Length-1];
         for (int count = 0; count < Values.Length-1;count++) {ByteArray[count] = Convert.ToByte("0x" + Values[count], 16);}
         return ByteArray;
         }
    }
}
