/*
 * Checks the Crc32 and Algorithm helpers against fixed inputs. It covers the CRC over a whole
 * array and over an offset range, Shell and insertion sorts on arrays and lists, and the stability
 * of insertion sort on equal keys. It also covers an XOR transform that undoes itself and
 * Partition's splitting into fixed-size pieces.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RallaRia.Core.Util;
using Xunit;

namespace RallaRia.Core.Tests
{
    public class UtilTests
    {
        [Fact]
        public void Crc32MatchesTheCheckValueOverTheGivenRange()
        {
            byte[] check = Encoding.ASCII.GetBytes("123456789");
            // 0xCBF43926 is the standard CRC-32 check value for the ASCII digits 1 to 9.
            Assert.Equal(0xCBF43926u, Crc32.ComputeChecksum(check));

            byte[] padded = Encoding.ASCII.GetBytes("xx123456789yy");
            // Offset 2 and count 9 skip the leading xx and stop before yy, so the range must give
            // the same check value.
            Assert.Equal(0xCBF43926u, Crc32.ComputeChecksum(padded, 2, 9));
            // With only an offset, the range runs to the end of the array and so covers
            // 123456789yy.
            Assert.Equal(Crc32.ComputeChecksum(Encoding.ASCII.GetBytes("123456789yy")), Crc32.ComputeChecksum(padded, 2));
        }

        /// <summary>
        /// Compares only Key, so two items with the same Key but different Names count as equal and
        /// show whether a sort keeps their order.
        /// </summary>
        private class Keyed : System.IComparable
        {
            public int Key;
            public string Name;

            public int CompareTo(object other)
            {
                return Key.CompareTo(((Keyed)other).Key);
            }
        }

        [Fact]
        public void SortsOrderArraysAndListsAndInsertSortIsStable()
        {
            // Includes a repeated 3, so the sorts must handle equal elements.
            int[] unsorted = { 5, 3, 9, 1, 7, 3, 8, 2, 6, 0, 4, 11, 10 };
            int[] expected = unsorted.OrderBy(x => x).ToArray();

            // Each sort works in place, so each run starts from a fresh copy.
            int[] array = (int[])unsorted.Clone();
            Algorithm.ShellSort(array);
            Assert.Equal(expected, array);
            var list = unsorted.ToList();
            Algorithm.ShellSort(list);
            Assert.Equal(expected, list);
            array = (int[])unsorted.Clone();
            Algorithm.InsertSort(array);
            Assert.Equal(expected, array);

            var keyed = new List<Keyed>
            {
                new Keyed { Key = 2, Name = "a" }, new Keyed { Key = 1, Name = "b" },
                new Keyed { Key = 2, Name = "c" }, new Keyed { Key = 1, Name = "d" },
            };
            Algorithm.InsertSort(keyed);
            // A stable sort keeps b before d among key 1 and a before c among key 2, giving bdac.
            Assert.Equal("bdac", string.Concat(keyed.Select(k => k.Name)));
        }

        [Fact]
        public void XorTwiceRestoresTheText()
        {
            string encrypted = Algorithm.EncryptOrDecrypt("plain text", "key");
            // The result must differ from the input, which rules out a transform that does
            // nothing.
            Assert.NotEqual("plain text", encrypted);
            Assert.Equal("plain text", Algorithm.EncryptOrDecrypt(encrypted, "key"));
        }

        [Fact]
        public void PartitionYieldsPiecesOfTheSizeWithTheRestLast()
        {
            var pieces = Algorithm.Partition(Enumerable.Range(1, 7), 3).ToList();
            // Seven items in pieces of 3 give 3, 3 and a final piece of 1.
            Assert.Equal(new[] { new[] { 1, 2, 3 }, new[] { 4, 5, 6 }, new[] { 7 } }, pieces.Select(p => p.ToArray()));
        }
    }
}
