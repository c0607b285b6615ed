/*
 * Exercises a file that keeps a ring of records. Writing past the end must drop the oldest records
 * whole and keep the rest in order, a reader opened later sees what a writer left, a record over
 * the size limit is refused, and an iterator's bookmarks let it jump back to an earlier record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RallaRia.Core.IO;
using Xunit;

namespace RallaRia.Core.Tests
{
    public class CircularFileTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own path; within a test,
        /// Create is called on that path again.
        /// </summary>
        private readonly string _path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        private static byte[] Record(int number, int length)
        {
            // Fills length bytes with the number, so Record(3, 4) is {3,3,3,3} and equality shows
            // which record came back.
            return Enumerable.Repeat((byte)number, length).ToArray();
        }

        [Fact]
        public void WritingPastTheEndKeepsTheNewestRecordsWholeAndInOrder()
        {
            // After five 10-byte writes only records 3 to 5 are expected, so this size holds three
            // such records.
            using (var file = CircularFile.Create(_path, CircularFile.FileSizeNeeded(30, 3), FileAccess.ReadWrite))
            {
                for (int i = 1; i <= 5; i++)
                {
                    file.Write(Record(i, 10));
                }
                Assert.Equal(new[] { Record(3, 10), Record(4, 10), Record(5, 10) }, file.Read().ToList());
                Assert.Equal(3, file.EntryCount);
            }

            // 7-byte records take 11 bytes in a 46-byte data area, so their lengths and data
            // straddle the end of the file in turn.
            using (var file = CircularFile.Create(_path, 58, FileAccess.ReadWrite))
            {
                for (int i = 1; i <= 9; i++)
                {
                    file.Write(Record(i, 7));
                    List<byte[]> records = file.Read().ToList();
                    // For i = 2 the expected range is Range(1, 2), records 1 and 2; for i = 5 it
                    // is Range(3, 3), records 3, 4 and 5.
                    Assert.Equal(Enumerable.Range(Math.Max(1, i - 2), Math.Min(i, 3)).Select(n => Record(n, 7)), records);
                }
            }

            // The second record ends exactly at the end of the file.
            using (var file = CircularFile.Create(_path, 58, FileAccess.ReadWrite))
            {
                file.Write(Record(1, 10));
                file.Write(Record(2, 28));
                // Records of 14 and 32 bytes fill the 46-byte area exactly, and only record 2 is
                // expected to remain; Take(3) ends the enumeration after at most three records.
                Assert.Equal(new[] { Record(2, 28) }, file.Read().Take(3).ToList());
            }
        }

        [Fact]
        public void ReaderSeesWhatTheWriterLeft()
        {
            // The writer opens with write access only, and the file is closed before it is
            // reopened for reading.
            using (var file = CircularFile.Create(_path, 100, FileAccess.Write))
            {
                file.Write(Record(1, 5));
                file.Write(Record(2, 6));
            }
            Assert.True(CircularFile.IsCircular(_path));
            using (var file = CircularFile.Open(_path, FileAccess.Read))
            {
                Assert.Equal(new[] { Record(1, 5), Record(2, 6) }, file.Read().ToList());
                // A file opened with read access refuses writes.
                Assert.Throws<IOException>(() => file.Write(Record(3, 1)));
            }

            // Replacing the file with text makes IsCircular false, so the check looks at the
            // file's content and not only at its existence.
            File.WriteAllText(_path, "plain text, not a circular file");
            Assert.False(CircularFile.IsCircular(_path));
        }

        [Fact]
        public void RecordOverTheMaximumIsRefused()
        {
            using (var file = CircularFile.Create(_path, 100, FileAccess.ReadWrite))
            {
                file.Write(Record(1, 80));
                // In a 100-byte file an 80-byte record is accepted and an 81-byte one refused.
                Assert.Throws<ArgumentOutOfRangeException>(() => file.Write(Record(2, 81)));
            }
        }

        [Fact]
        public void MoveToBookMarkLandsOnTheBookmarkedRecord()
        {
            using (var file = CircularFile.Create(_path, 200, FileAccess.ReadWrite))
            {
                for (int i = 0; i < 6; i++)
                {
                    file.Write(Record(i, 4));
                }
                CircularFile.Iterator iterator = file.Read();
                // With a threshold of 2, bookmarks fall on indexes 0, 2 and 4; the loop reads
                // records 0 to 4 and then stops.
                iterator.BookMarkThreshold = 2;
                while (iterator.Index < 4 && iterator.MoveNext())
                {
                    Assert.Equal(Record(iterator.Index, 4), iterator.Current);
                }
                Assert.Equal(new[] { 0, 2, 4 }, iterator.BookMarks);

                // Jumping to bookmark 2 makes record 2 current, and MoveNext continues from there
                // with record 3.
                iterator.MoveToBookMark(2);
                Assert.Equal(Record(2, 4), iterator.Current);
                Assert.True(iterator.MoveNext());
                Assert.Equal(3, iterator.Index);
                Assert.Equal(Record(3, 4), iterator.Current);
            }
        }
    }
}
