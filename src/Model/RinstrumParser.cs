/*
 * Gathers raw bytes from a scale into a buffer and pulls out weight frames. A frame starts with
 * STX (0x02) and ends with ETX (0x03), with an optional minus sign, whitespace, a number field and
 * one capital letter in between. Callers append chunks as they arrive, then call TryParse.
 * TryParse scans from near the end of the buffer backwards, so a recent frame is found before
 * older ones. It reads that frame's number as kilograms and drops every byte up to and including
 * the frame. All buffer access holds one lock, so appending and parsing may run on different
 * threads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnitsNet;

namespace PortableLumberGrader.Model
{
    internal class RinstrumParser
    {
        /// <summary>
        /// TryParse does nothing below this many buffered bytes, and its backward scan starts this
        /// many bytes before the end.
        /// </summary>
        private const int RINSTRUM_MIN_FRAME_SIZE = 11;

        private readonly object syncLock = new object();
        /// <summary>
        /// Group 1 is the whole frame, group 2 the optional minus, group 3 the number characters
        /// and group 4 the trailing letter.
        /// </summary>
        private readonly Regex rinstrumRegex = new Regex(@"(\x02(-)?\s+([\d.+-]+)([A-Z])\x03)", RegexOptions.Compiled | RegexOptions.Singleline);
        private readonly List<byte> byteBuffer = new List<byte>();

        internal void Clear()
        {
            lock (syncLock)
                byteBuffer.Clear();
        }

        internal void Append(byte[] rawBytes)
        {
            Append(new ArraySegment<byte>(rawBytes));
        }

        /// <summary>
        /// Only the Count bytes starting at Offset are copied, so a segment over a larger read
        /// buffer adds just its valid part.
        /// </summary>
        internal void Append(in ArraySegment<byte> rawBytes)
        {
            lock (syncLock)
                byteBuffer.AddRange(rawBytes.Array.Skip(rawBytes.Offset).Take(rawBytes.Count));
        }

        internal bool TryParse(out Mass mass, out byte[] rawBytes, out string str)
        {
            mass = Mass.Zero;
            rawBytes = null;
            str = null;

            lock (syncLock)
            {
                if (byteBuffer.Count < RINSTRUM_MIN_FRAME_SIZE)
                    return false;

                // Each pass decodes the tail from i onward and searches it, so moving i down
                // widens the searched tail by one byte until some frame turns up.
                for (int i = byteBuffer.Count - RINSTRUM_MIN_FRAME_SIZE; i >= 0; i--)
                {
                    var aString = ToASCII(byteBuffer, i);
                    var match = rinstrumRegex.Match(aString);
                    if (match.Success == false)
                        continue;

                    _ = match.Groups[1].ToString();
                    string sign = match.Groups[2].ToString();
                    string weightStr = match.Groups[3].ToString();
                    _ = match.Groups[4].ToString();

                    // If the number does not parse, weightKg stays 0 and the frame still counts as
                    // a success. For example, "\x02-  12.5G\x03" gives sign "-" and weightStr
                    // "12.5", so the mass is -12.5 kg while str holds "12.5".
                    _ = float.TryParse(weightStr, NumberStyles.Float, CultureInfo.InvariantCulture, out float weightKg);
                    if (sign == "-") weightKg = -weightKg;

                    // Match indexes are relative to the substring that starts at i, so i is added
                    // to get the buffer position.
                    int start = i + match.Groups[1].Index;
                    int length = match.Groups[1].Length;
                    byte[] consumeFrame = byteBuffer.Skip(start).Take(length).ToArray();
                    // Everything before the frame is removed too, so older bytes and frames are
                    // discarded along with it.
                    byteBuffer.RemoveRange(0, start + length);

                    mass = Mass.FromKilograms(weightKg);
                    str = weightStr;
                    rawBytes = consumeFrame;
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// TryParse adds i to match positions, so this must return exactly one char per byte. If
        /// the ASCII decode yields a different length, each byte is cast straight to a char
        /// instead.
        /// </summary>
        private static string ToASCII(IReadOnlyList<byte> buffer, int startIndex)
        {
            if (buffer is null)
                throw new ArgumentNullException(nameof(buffer));
            if (startIndex < 0)
                throw new ArgumentOutOfRangeException(nameof(startIndex));

            if (startIndex >= buffer.Count)
                return string.Empty;

            var count = buffer.Count - startIndex;
            var result = Encoding.ASCII.GetString(buffer.Skip(startIndex).ToArray());
            if (result.Length == count)
                return result;
            return new string(buffer.Skip(startIndex).Select(b => (char)b).ToArray());
        }
    }
}
