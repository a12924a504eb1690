/*
 * Copies a slice of a byte list into a new list and leaves the source untouched; the two-argument
 * overload forwards to the three-argument one with the length that reaches the end of the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace PelnoNor
{
public class ByteListHelper
{

        public static List<byte> SubByteList(List<byte> bytelist, int startIndex)
        {
            // With 10 bytes and startIndex 3 this asks for length 7 and returns 7 bytes;
            // startIndex 0 asks for 10, which takes the else branch and still returns the whole
            // list.
            return SubByteList(bytelist, startIndex, bytelist.Count - startIndex);
        }

        public static List<byte> SubByteList(List<byte> bytelist, int startIndex, int length)
        {
            List<byte> subList = new List<byte>();
            subList.Clear();

            /* write it delimited by the startindex */
            if (bytelist.Count > 0 && startIndex < bytelist.Count && bytelist.Count > length)
            {
                // Copy everything, drop the first startIndex bytes, then cut to length: 10 bytes
                // with start 3 and length 4 give 7, then 4 bytes, the source's indexes 3 to 6.
                subList.AddRange(bytelist);
                subList.RemoveRange(0, startIndex);

                /* remove anything after length  */
                if(subList.Count > length)
                {
                    subList.RemoveRange(length, subList.Count - length);
                }

            }
            else 
            {
                // When length is not smaller than the source count, everything from startIndex to
                // the end is returned.
                if (bytelist.Count == 0 || startIndex >= bytelist.Count)
                {
                    
                }
                else
                {
                    subList.AddRange(bytelist.GetRange(startIndex, bytelist.Count - startIndex));
                }
            }
            
            // An empty source, or a startIndex at or past its end, gives an empty list rather than
            // null.
            return subList;
        }

        

    }
}
