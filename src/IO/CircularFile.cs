using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using RallaRia.Core.Util;

namespace RallaRia.Core.IO
{    /// <summary>
    /// Represents a file which uses a circular buffer (having a read pointer and a write pointer) contained within a file with
    /// a maximum size.
    /// <para>
    /// This class is NOT thread safe.
    /// </para>
    /// <para>
    /// The three segment header of the file (12 bytes) is organized like this:
    /// <code>
    /// 4  byte signed read offset
    /// 4  byte signed write offset
    /// 4  byte signed max offset (the max size of the file)
    /// </code>
    /// </para>
    /// <para>
    /// <see cref="CircularFile"/> builds on top of <see cref="FileStream"/> and implements <see cref="IDisposable"/>.
    /// </para>
    /// </summary>
    /// <remarks>
    /// This class is not thread safe.
    /// </remarks>
    public sealed class CircularFile : IDisposable
    {
        #region Fields (9)

        /// <summary>
        /// Layout: a 12-byte header, then records made of a 4-byte big-endian length followed by
        /// that many bytes. Records wrap from MaxOffset back to offset 12. Create and Write keep
        /// the slot at WriteOffset as a free slot, whose length covers the unused space up to the
        /// oldest record.
        /// </summary>
        private const int FileHeaderSize = 3 * sizeof(int);
        private const int LenHeaderSize = sizeof(int);
        private const Endian Endianness = Endian.Big;
        private readonly int _maxSize;
        private readonly string _path;
        private readonly Stream _stream;
        private readonly FileAccess _access;
        private readonly CircularFileHeader _header;
        private bool _disposed;

        #endregion Fields

        #region Constructors (2)

        private CircularFile(string filePath, int maxSize, FileAccess access, Stream stream, CircularFileHeader header)
        {
            _path = filePath;
            _maxSize = maxSize;
            _access = access;
            _stream = stream;
            _header = header;
        }

        /// <summary>
        /// Finalizer
        /// </summary>
        ~CircularFile()
        {
            Dispose(false);
        }

        #endregion Constructors

        #region Properties (3)

        /// <summary>
        /// The number of entries in the file.
        /// </summary>
        public int EntryCount
        {
            // Walks every record with a fresh iterator, so the cost grows with the entry count.
            // Index starts at -1, so an empty file gives 0. In write-only mode this throws
            // IOException, as Read() does.
            get
            {
                // iterate through the entire file - and count 'em up
                var it = Read();
                while (it.MoveNext())
                {
                    // keep going;
                }
                return (it.Index + 1);
            }
        }

        /// <summary>
        /// The name of the file.
        /// </summary>
        public string FilePath
        {
            get { return _path; }
        }

        /// <summary>
        /// The maximum size of the file.
        /// </summary>
        public int MaxFileSize
        {
            get { return _maxSize; }
        }

        #endregion Properties

        #region Methods (12)

        // Public Methods (9)

        /// <summary>
        /// Checks to see if a specified file is circular (based on whether the max offset matches the file length).
        /// </summary>
        /// <param name="filePath">the path to the circular file to check</param>
        /// <returns>true if circular; otherwise false</returns>
        public static bool IsCircular(String filePath)
        {
            bool isCircular = false;

            if (File.Exists(filePath))
            {
                try
                {
                    CircularFileHeader header;

                    // The file's real length is compared with the stored MaxOffset. Any exception
                    // while opening or reading yields false.
                    var fileSize = (int) new FileInfo(filePath).Length;
                    using (var stream = GetFileStream(filePath, fileSize, FileAccess.Read))
                    {
                        header = ReadHeader(stream, false);

                        if (header.MaxOffset == fileSize)
                            isCircular = true;
                    }
                }
                catch (Exception)
                {
                    // do nothing
                }
            }

            return isCircular;
        }

        /// <summary>
        /// Creates a new <see cref="CircularFile"/> with the specified path, max size, and access.
        /// </summary>
        /// <param name="filePath">the path to the file to create</param>
        /// <param name="maxSize">the maximum size of the file</param>
        /// <param name="access">
        /// the access to use.  Write-only and Read/Write are the only two
        /// valid options for this parameter
        /// </param>
        /// <returns>a new CircularFile</returns>
        /// <exception cref="IOException">if the file is readonly</exception>
        public static CircularFile Create(string filePath, int maxSize, FileAccess access)
        {
            // Read-only access is rejected because creating the file writes the header and the
            // first free-slot length.
            if (access == FileAccess.Read)
            {
                throw new ArgumentException("access must be either write or read/write");
            }

            // create if not exist
            if (File.Exists(filePath))
            {
                var fi = new FileInfo(filePath);
                if (fi.IsReadOnly)
                {
                    throw new IOException(String.Format("{0} is readonly", filePath));
                }
                // An existing file is deleted, not reopened, so its old records are lost. A
                // read-only file makes this throw instead.
                fi.Delete();
            }

            // The whole data area becomes one free slot. With maxSize 100 it is 100 - 12 - 4 = 84
            // bytes at offsets 16..99, and its length is written at offset 12.
            var dataSize = maxSize - FileHeaderSize - LenHeaderSize;
            var stream = GetFileStream(filePath, maxSize, access);

            // create a new header
            var header = new CircularFileHeader(FileHeaderSize, FileHeaderSize, maxSize);

            // write the header to the file
            WriteHeader(stream, header, false);

            // write the data len
            WriteDataLen(stream, header, dataSize, true);

            // Read and write offsets both start at 12, so the file starts empty, and the stream is
            // left at the write offset.
            return new CircularFile(filePath, maxSize, access, stream, header);
        }

        /// <summary>
        /// Opens a circular file with the specified path and access.
        /// If the given access is <see cref="FileAccess.ReadWrite"/>, the
        /// file must not be in use by any other resources.
        /// </summary>
        /// <param name="filePath">the path to the circular file</param>
        /// <param name="access">the access to use</param>
        /// <returns>a new circular file object</returns>
        /// <exception cref="FileNotFoundException">if the path isn't found</exception>
        public static CircularFile Open(string filePath, FileAccess access)
        {
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException(filePath);
            }

            // read the header
            var fileSize = (int) new FileInfo(filePath).Length;
            // The real file length is passed here; from then on, all offset arithmetic trusts the
            // header's MaxOffset.
            var stream = GetFileStream(filePath, fileSize, access);
            // we don't want to reset the stream after reading, we need its new position
            var header = ReadHeader(stream, false);

            // move the pointer to see if it is available
            switch (access)
            {
                    // if we are only reading, move the read pointer
                case FileAccess.Read:
                    // Write, ReadBytes and MoveNext re-seek only in ReadWrite mode. In Read or
                    // Write mode they rely on the position set here and left by the previous call.
                    // ReadWrite mode stays at offset 12.
                    stream.Seek(header.ReadOffset - stream.Position, SeekOrigin.Current);
                    break;

                    // if we are only writing, move the write pointer (just temporary)
                case FileAccess.Write:
                    stream.Seek(header.WriteOffset - stream.Position, SeekOrigin.Current);
                    break;

                default:
                    break;
            }

            return new CircularFile(filePath, fileSize, access, stream, header);
        }

        /// <summary>
        /// Writes a new value in the file, wrapping the read and/or write pointer when needed.
        /// </summary>
        /// <param name="data">the data to write</param>
        /// <exception cref="ArgumentNullException">if <paramref name="data"/> is null</exception>
        /// <exception cref="IOException">if the file is currently in read-only mode</exception>
        /// <exception cref="ArgumentOutOfRangeException">
        /// if the length if data is longer than the data
        /// section in the file
        /// </exception>
        //+note:  The reason we even have a FileAccess parameter on file open is because we need to distinguish
        // between setups where the file is being read from but is being written to.  Thus, it is plausible
        // to open such that you can only write, not not read, or open such that you only read, not write.
        // Although it is possible to keep track of data after a Write and a Read are mixed in, it is
        // simpler to make a file readonly, writeonly, or readwrite at setup.
        public void Write(byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            if (_access == FileAccess.Read)
            {
                throw new IOException("file is read-only");
            }

            // refuse to write a 0-length array
            if (data.Length == 0)
            {
                return;
            }

            // reset the write offset
            if (_access == FileAccess.ReadWrite && _stream.Position != _header.WriteOffset)
                _stream.Seek(_header.WriteOffset - _stream.Position, SeekOrigin.Current);

            // test the limits of the input
            var maxDataLen = _header.MaxOffset - (FileHeaderSize + LenHeaderSize*2);
            // A record needs its own 4-byte length plus room for the following free slot's length.
            // With MaxOffset 100, the largest record is 100 - 20 = 80 bytes.
            if (data.Length > maxDataLen)
            {
                throw new ArgumentOutOfRangeException(string.Format("Data length is too long ({0} byte max)",
                                                                    maxDataLen));
            }

            // write the data to the file
            WriteData(_stream, _header, data, false);

            // update the in-memory write offset
            _header.WriteOffset = (int) _stream.Position;

            // if there is additional data			
            int offset = LenHeaderSize + _header.WriteOffset + ReadDataLen(_stream, _header, true);

            // The stream now sits at the new free slot. Its end, 4 + WriteOffset + its length, is
            // where the oldest surviving record starts. If it ends exactly at MaxOffset, nothing
            // has been overwritten yet, so ReadOffset stays where it is.
            if (offset != _header.MaxOffset)
            {
                // save the offset
                _header.ReadOffset = offset;
            }

            // check the offset & adjust if needed
            if (_header.ReadOffset > _header.MaxOffset)
            {
                // Wraps past the end. MaxOffset 58, WriteOffset 40 and a free length of 20 give
                // 64, so the oldest record starts at 12 + 64 - 58 = 18.
                _header.ReadOffset = FileHeaderSize + _header.ReadOffset - _header.MaxOffset;
            }

            // if we are in either write mode, we need to update the read/write offsets
            if (_access == FileAccess.Write || _access == FileAccess.ReadWrite)
            {
                // The header is rewritten after every write and the stream is returned to the new
                // write offset, so the offsets on disk match memory after each call.
                WriteHeader(_stream, _header, true);
            }
        }

        /// <summary>
        /// Create an iterator for reading the file.
        /// </summary>
        /// <returns>an iterator object</returns>
        /// <exception cref="IOException">if the file is in write-only mode</exception>
        public Iterator Read()
        {
            if (_access == FileAccess.Write)
            {
                throw new IOException("file is write-only");
            }
            return new Iterator(this);
        }

        /// <summary>
        /// Size needed for rowCount records totalling byteCount bytes: the header, one trailing
        /// free-slot length, and one length per row. Three 10-byte rows need 30 + 12 + 4 + 12 = 58;
        /// they fill it exactly and leave a zero-length free slot.
        /// </summary>
        public static int FileSizeNeeded(int byteCount, int rowCount)
        {
            return byteCount + FileHeaderSize + LenHeaderSize + (LenHeaderSize * rowCount);
        }

        /// <summary>
        /// Dispose (close) the file, leaving it in a valid state between invocations.
        /// If the object is disposed by the .Net garbage collector, the data (write offset)
        /// may not be synced to disk.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Close the file, leaving it in a valid state between invocations.
        /// If the file is closed by the .Net garbage collector, the data (write offset)
        /// may not be synced to disk.
        /// </summary>
        public void Close()
        {
            Dispose();
        }

        // Private Methods (3)

        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                // Only on Dispose: the finalizer must not touch the stream, which may already have
                // been finalized. Write has already stored the offsets after every record.
                if (disposing && _stream != null && _header != null)
                {
                    if (_access != FileAccess.Read)
                    {
                        // Read-only instances never write here. Other modes persist the current
                        // offsets before the stream is closed.
                        WriteHeader(_stream, _header, false);
                    }
                }

                if (disposing && _stream != null)
                {
                    _stream.Close();
                }
            }
            _disposed = true;
        }

        /// <summary>
        /// Creates the file at full size if it is absent, then opens it shared for reading and
        /// writing, so a reader instance and a writer instance can hold the same file at once.
        /// </summary>
        private static Stream GetFileStream(string filePath, int maxFileSize, FileAccess access)
        {
            // the file must be open for read & write in order to verify the header
            if (access == FileAccess.Write)
            {
                // Write-only is widened to ReadWrite because writing reads back existing lengths:
                // the old free slot and any records it overwrites.
                access = FileAccess.ReadWrite;
            }

            if (!File.Exists(filePath))
            {
                // create a fixed size file - set it to the max size
                // if this isn't done, the circular file will grow indefinitely
                using (var file = File.Create(filePath))
                {
                    // Preallocates the full size, so every offset up to MaxOffset already exists
                    // in the file.
                    file.SetLength(maxFileSize);
                }
            }

            // open the file in shared, read mode; we do this
            // because the same file may be opened multiple times
            // NOTE:  In case some other process has the file
            return File.Open(filePath, FileMode.Open, access, FileShare.ReadWrite);
        }

        /// <summary>
        /// Only ReadWrite mode re-seeks, since a write may have moved the stream. In Read mode the
        /// stream must already be at readOffset.
        /// </summary>
        private byte[] ReadBytes(int readOffset)
        {
            // reset the read offset from the last read
            if (_access == FileAccess.ReadWrite && _stream.Position != readOffset)
            {
                _stream.Seek(readOffset - _stream.Position, SeekOrigin.Current);
            }

            return ReadData(_stream, _header, true);
        }

        /// <summary>
        /// Skips the record at readOffset and returns the next record's offset. Because the test is
        /// strict, a record ending exactly at MaxOffset takes the else branch and lands on offset
        /// 12, so returned offsets stay below MaxOffset.
        /// </summary>
        private int MoveNext(int readOffset)
        {
            // reset the read offset from the last read
            if (_access == FileAccess.ReadWrite && _stream.Position != readOffset)
            {
                _stream.Seek(readOffset - _stream.Position, SeekOrigin.Current);
            }

            // jump pass the data packet we are not reading
            int dataLen = ReadDataLen(_stream, _header, false);
            var dataLenAvailable = _header.MaxOffset - (int) _stream.Position;
            if (dataLenAvailable > dataLen)
                _stream.Seek(dataLen, SeekOrigin.Current);
            else
                _stream.Seek(FileHeaderSize + dataLen - dataLenAvailable - _stream.Position, SeekOrigin.Current);

            return ((int) _stream.Position);
        }

        /// <summary>
        /// With resetStream, the stream is at 12 after the three writes, so seeking startPosition -
        /// 12 from there returns to the cached position.
        /// </summary>
        private static void WriteHeader(Stream stream, CircularFileHeader header, bool resetStream)
        {
            // cache the current position
            var startPosition = stream.Position;

            // Write the circular file header
            stream.Seek(0, SeekOrigin.Begin);
            stream.Write(ConverterUtil.ToBytes(header.ReadOffset), 0, sizeof (int));
            stream.Write(ConverterUtil.ToBytes(header.WriteOffset), 0, sizeof (int));
            stream.Write(ConverterUtil.ToBytes(header.MaxOffset), 0, sizeof (int));

            // reset the stream position
            if (resetStream)
                stream.Seek(startPosition - FileHeaderSize, SeekOrigin.Current);
        }

        /// <summary>
        /// Reads offsets 0..11, using the same reset arithmetic as WriteHeader. Without a reset,
        /// the stream is left at 12.
        /// </summary>
        private static CircularFileHeader ReadHeader(Stream stream, bool resetStream)
        {
            // cache the stream's starting position
            var startPosition = stream.Position;

            // create our header
            var newBuf = new byte[sizeof (int)];

            // read the offset header
            stream.Seek(0, SeekOrigin.Begin);
            stream.Read(newBuf, 0, newBuf.Length);
            var readOffset = ConverterUtil.ToInt32(newBuf, 0, newBuf.Length, Endianness);
            stream.Read(newBuf, 0, newBuf.Length);
            var writeOffset = ConverterUtil.ToInt32(newBuf, 0, newBuf.Length, Endianness);
            stream.Read(newBuf, 0, newBuf.Length);
            var maxOffset = ConverterUtil.ToInt32(newBuf, 0, newBuf.Length, Endianness);

            // reset the stream position
            if (resetStream)
                stream.Seek(startPosition - FileHeaderSize, SeekOrigin.Current);

            return new CircularFileHeader(readOffset, writeOffset, maxOffset);
        }

        /// <summary>
        /// Splits the length across the end when fewer than 4 bytes remain. At position 98 with
        /// MaxOffset 100, two bytes go to 98..99 and two to 12..13. Without a reset, the stream
        /// ends just after the length.
        /// </summary>
        private static void WriteDataLen(Stream stream, CircularFileHeader header, int len, bool resetStream)
        {
            // save the offset
            var startPosition = stream.Position;

            // test the bounds
            var remainingFileLen = header.MaxOffset - (int) startPosition;

            // serialize the record length
            var buffer = ConverterUtil.ToBytes(len, Endianness);

            if (remainingFileLen >= LenHeaderSize)
            {
                // write the length
                stream.Write(buffer, 0, buffer.Length);
            }
            else
            {
                // write the length, this time wrapping from the end to the beginning
                stream.Write(buffer, 0, remainingFileLen);
                stream.Seek(FileHeaderSize, SeekOrigin.Begin);
                stream.Write(buffer, remainingFileLen, buffer.Length - remainingFileLen);
            }

            // reset the stream position
            if (resetStream)
                stream.Seek(startPosition - stream.Position, SeekOrigin.Current);
        }

        /// <summary>
        /// Reads the length at the current position, joining its two parts when it straddles
        /// MaxOffset.
        /// </summary>
        private static int ReadDataLen(Stream stream, CircularFileHeader header, bool resetStream)
        {
            // test the bounds
            var remFileLen = header.MaxOffset - (int) stream.Position;

            // save the offset
            long offset = stream.Position;

            // A buffer of its own per call, so instances used on different threads never share one.
            var lenBuffer = new byte[LenHeaderSize];

            if (remFileLen >= lenBuffer.Length)
            {
                // read the record length
                stream.Read(lenBuffer, 0, lenBuffer.Length);
            }
            else
            {
                // read the length, this time wrapping from the end to the beginning
                stream.Read(lenBuffer, 0, remFileLen);
                stream.Seek(FileHeaderSize, SeekOrigin.Begin);
                stream.Read(lenBuffer, remFileLen, lenBuffer.Length - remFileLen);
            }

            // reset the stream position
            if (resetStream)
                stream.Seek(offset - stream.Position, SeekOrigin.Current);

            return (ConverterUtil.ToInt32(lenBuffer, 0, lenBuffer.Length, Endianness));
        }

        /// <summary>
        /// Writes a record into the free slot at the current position and leaves the stream just
        /// past the new free slot's length. The old free slot's length says how much room there is.
        /// If the data needs more, the records that follow are overwritten whole, each adding its
        /// 4-byte length plus its data to the room.
        /// </summary>
        private static void WriteData(Stream stream, CircularFileHeader header, byte[] data, bool resetStream)
        {
            // next offset, adjacent to data being written
            int nextOffset = 0;

            // save the offset
            var startPosition = stream.Position;

            // get the original dataLen
            int oldDataLen = ReadDataLen(stream, header, true);

            // This overwrites the old free slot's length, which was read just before with a reset.
            // A free slot of length 0 has no room, so the record after it, header included, is
            // counted below.
            WriteDataLen(stream, header, data.Length, false);

            // determine the first amount of the buffer to write
            int remainingFileSize = header.MaxOffset - (int) stream.Position;

            // if we found the null terminating len
            if (oldDataLen == 0)
                oldDataLen = LenHeaderSize + ReadDataLen(stream, header, true);

            int countToWrite;

            if (oldDataLen >= data.Length)
            {
                // if we can write in one shot; data ending exactly at MaxOffset takes the wrap
                // branch, so the stream and the new free slot land on offset 12, as in ReadData
                if (remainingFileSize > data.Length)
                {
                    stream.Write(data, 0, data.Length);
                }
                else
                {
                    // wrap the data
                    stream.Write(data, 0, remainingFileSize);
                    stream.Seek(FileHeaderSize, SeekOrigin.Begin);
                    stream.Write(data, remainingFileSize, data.Length - remainingFileSize);
                }
                // These are the bytes of consumed room left after the data; the next free slot
                // starts in them.
                nextOffset = oldDataLen - data.Length;
            }
            else
            {
                // otherwise, we need to keep the read pointer out of the way
                // and write the wrapped data into the file

                int offset = 0;
                while (offset < data.Length)
                {
                    countToWrite = data.Length - offset;
                    // Each pass writes at most the room gained so far, so an old record is
                    // consumed only when the data actually reaches it.
                    countToWrite = (countToWrite < oldDataLen ? countToWrite : oldDataLen);

                    if (countToWrite < remainingFileSize)
                    {
                        stream.Write(data, offset, countToWrite);
                    }
                    else
                    {
                        stream.Write(data, offset, remainingFileSize);
                        stream.Seek(FileHeaderSize, SeekOrigin.Begin);
                        stream.Write(data, offset + remainingFileSize, countToWrite - remainingFileSize);
                    }

                    offset += countToWrite;
                    nextOffset = oldDataLen - countToWrite;

                    if (offset < data.Length)
                    {
                        remainingFileSize = header.MaxOffset - (int) stream.Position;
                        // The stream now sits at the next old record. Its length plus its 4-byte
                        // header becomes the room for the next pass, and that record is lost.
                        oldDataLen = LenHeaderSize + ReadDataLen(stream, header, true);
                    }
                }
            }

            // The leftover room must also hold the free slot's own 4-byte length. With 10 bytes
            // left, the free slot gets length 6.
            int nextDataLen = nextOffset - LenHeaderSize;

            if (nextDataLen < 0)
            {
                // With fewer than 4 bytes left, the following record is absorbed. The free-slot
                // length becomes the leftover plus that record's data length, so the slot ends
                // where that record ended.
                nextDataLen = nextOffset + ReadNextSlotLen(stream, header, nextOffset);
            }

            // write the null data len
            WriteDataLen(stream, header, nextDataLen, true);

            // reset the stream position
            if (resetStream)
                stream.Seek(startPosition - stream.Position, SeekOrigin.Current);
        }

        /// <summary>
        /// Reads one record, joining its parts when it wraps. Because the test is strict, a record
        /// ending exactly at MaxOffset leaves the stream at offset 12.
        /// </summary>
        private static byte[] ReadData(Stream stream, CircularFileHeader header, bool resetStream)
        {
            // save the offset
            var startPosition = stream.Position;
            var dataLen = ReadDataLen(stream, header, false);

            // we are not null, continue reading data
            int remainingFileLen = header.MaxOffset - (int) stream.Position;
            var recordBytes = new byte[dataLen];

            // read the bytes
            if (remainingFileLen > dataLen)
                stream.Read(recordBytes, 0, dataLen);
            else
            {
                stream.Read(recordBytes, 0, remainingFileLen);
                stream.Seek(FileHeaderSize, SeekOrigin.Begin);
                stream.Read(recordBytes, remainingFileLen, dataLen - remainingFileLen);
            }

            // reset the stream position
            if (resetStream)
                stream.Seek(startPosition - stream.Position, SeekOrigin.Current);

            return recordBytes;
        }

        /// <summary>
        /// Peeks at the length stored nextSlotOffset bytes ahead, wrapping past MaxOffset, then
        /// restores the stream position.
        /// </summary>
        private static int ReadNextSlotLen(Stream stream, CircularFileHeader header, int nextSlotOffset)
        {
            // save the original buffer offset
            var bufferOffset = stream.Position;

            var remainingBufferLength = header.MaxOffset - (int) bufferOffset;

            if (nextSlotOffset <= remainingBufferLength)
                stream.Position += nextSlotOffset;

            else
                stream.Seek(FileHeaderSize + nextSlotOffset - remainingBufferLength - stream.Position,
                            SeekOrigin.Current);

            // save the next slot length
            var nextSlotLen = ReadDataLen(stream, header, true);

            // reset the stream - one last time
            stream.Seek(bufferOffset - stream.Position, SeekOrigin.Current);

            return nextSlotLen;
        }

        // Nested Classes (2)

        /// <summary>
        /// Circular file iterator.  This class is NOT thread safe.
        /// </summary>
        public sealed class Iterator : IEnumerator<byte[]>, IEnumerable<byte[]>, ICloneable
        {
            /// <summary>
            /// Fixed at creation, so the iterator walks from that moment's ReadOffset to the live
            /// WriteOffset. A _readOffset of 0 means before the first record; no record starts
            /// below 12, so 0 cannot clash with one.
            /// </summary>
            private readonly int _initReadOffset;
            private int _readOffset;
            private int _bookMarkThreshold;
            private byte[] _currData;
            private readonly CircularFile _file;
            /// <summary>
            /// Maps an entry index to that entry's file offset.
            /// </summary>
            private SortedDictionary<int, int> _bookMarkMap = new SortedDictionary<int, int>();

            internal Iterator(CircularFile file)
            {
                _file = file;
                _bookMarkThreshold = 0;
                _initReadOffset = _file._header.ReadOffset;
                Reset();
            }

            /// <summary>
            /// Sets the distance between bookmarks (in the number of rows). If set to
            /// 0, bookmarks will not be set.
            /// </summary>
            /// <remarks>
            /// Bookmarks make adding the '<see cref="IList"/> entries' feature quicker
            /// </remarks>
            public int BookMarkThreshold
            {
                get { return _bookMarkThreshold; }
                set { _bookMarkThreshold = value; }
            }

            /// <summary>
            /// Gets a <see cref="IList"/> of bookmarked indexes
            /// </summary>
            public List<int> BookMarks
            {
                get { return new List<int>(_bookMarkMap.Keys); }
            }

            /// <summary>
            /// Returns an integer representing the index of the current position
            /// within the CircularFile.Iterator.
            /// </summary>
            public int Index { get; private set; }

            /// <summary>
            /// Gets the current data within the circular file.
            /// </summary>
            public byte[] Current
            {
                get
                {
                    // Read on first access and cached until MoveNext or MoveToBookMark moves; this
                    // is null before the first MoveNext.
                    if (_currData == null && _readOffset != 0)
                    {
                        _currData = _file.ReadBytes(_readOffset);
                    }
                    return _currData;
                }
            }

            /// <summary>
            /// Gets the current data within the circular file.
            /// </summary>
            object IEnumerator.Current
            {
                get { return Current; }
            }

            /// <summary>
            /// Jump to the 0-based index bookmark. The distance between bookmarks is controlled by the BookMarkThreshold property.
            /// This method is much faster than moving the file pointer byte by byte from the beginning of the file.
            /// </summary>
            /// <param name="bookMark">0-based bookmark index</param>
            public void MoveToBookMark(int bookMark)
            {
                // The key is an entry index recorded by BookMarkIfNeeded (0, T, 2T, ...), not a
                // count of bookmarks.
                if (!_bookMarkMap.ContainsKey(bookMark))
                    throw new ArgumentException("bookmark doesn't exist");

                Index = bookMark;
                _readOffset = _bookMarkMap[bookMark];
                _currData = null;
                // Seeks the stream that is shared with the file and with every other iterator on
                // it.
                _file._stream.Seek(_readOffset - _file._stream.Position, SeekOrigin.Current);
            }

            /// <summary>
            /// Returns the largest bookmarked entry index not above entryNum, or 0 when there are
            /// none. With bookmarks 0, 100 and 200 and entryNum 150, BinarySearch gives ~2, so 100
            /// is chosen. Below the first bookmark, the first one is returned even though it is
            /// larger.
            /// </summary>
            public int SelectClosestBookMark(int entryNum)
            {
                int resBookMark = 0;

                if (_bookMarkMap.Count > 0)
                {
                    var bookmarks = BookMarks;
                    var index = bookmarks.BinarySearch(entryNum);

                    if (index < 0)
                    {
                        var maxLowerBookMarkIndex = (~index == 0 ? ~index : ~index - 1);

                        resBookMark = bookmarks[maxLowerBookMarkIndex];
                    }
                    else
                    {
                        resBookMark = bookmarks[index];
                    }
                }

                return resBookMark;
            }

            #region IEnumerator Members

            /// <summary>
            /// Advances the <see cref="CircularFile.Iterator"/> to the next value
            /// in the circular file.
            /// </summary>
            /// <returns></returns>
            public bool MoveNext()
            {
                bool hasNext = false;
                // On the first call, the first record is at the initial ReadOffset. If that
                // already equals WriteOffset, the file is empty.
                if (_readOffset == 0)
                {
                    // we are at the beginning, move to ReadOffset
                    if (_initReadOffset != _file._header.WriteOffset)
                    {
                        _readOffset = _initReadOffset;
                        Index++;
                        BookMarkIfNeeded();
                        hasNext = true;
                    }
                }
                else if (_readOffset != _file._header.WriteOffset)
                {
                    _currData = null;
                    _readOffset = _file.MoveNext(_readOffset);
                    // Reaching WriteOffset means the free slot, which is not a record, so
                    // iteration ends there.
                    if (_readOffset != _file._header.WriteOffset)
                    {
                        Index++;
                        BookMarkIfNeeded();
                        hasNext = true;
                    }
                }

                return hasNext;
            }

            /// <summary>
            /// Resets the <see cref="CircularFile.Iterator"/> to the stored read
            /// offset at the time of this object's creation.
            /// </summary>
            public void Reset()
            {
                _currData = null;
                Index = -1;
                _readOffset = 0;
                // Also moves the shared stream to the starting offset, which Read mode relies on
                // since it does not re-seek.
                _file._stream.Seek(_initReadOffset - _file._stream.Position, SeekOrigin.Current);
            }

            #endregion

            #region IEnumerable<byte[]> Members

            /// <summary>
            /// Returns a <see cref="IEnumerator{byte[]}"/>.
            /// </summary>
            /// <returns>A <see cref="IEnumerator{byte[]}"/> on this.</returns>
            public IEnumerator<byte[]> GetEnumerator()
            {
                // The iterator is its own enumerable. foreach consumes this same instance and does
                // not Reset it, so a second foreach yields nothing.
                return this;
            }

            #endregion

            #region IEnumerable Members

            /// <summary>
            /// Returns a <see cref="IEnumerator"/> on this.
            /// </summary>
            /// <returns>An <see cref="IEnumerator"/>.</returns>
            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }

            #endregion

            #region IDisposable Members

            /// <summary>
            /// Does nothing.
            /// </summary>
            public void Dispose()
            {
                // this object doesn't do anything at dispose
            }

            #endregion

            #region ICloneable Members

            public object Clone()
            {
                // The constructor re-seeks the shared stream. The clone's start offset is the
                // file's current ReadOffset, not the original's; the other fields are copied
                // afterwards, and the bookmark map is copied so the two do not share it.
                return new Iterator(_file)
                             {
                                 _readOffset = _readOffset,
                                 Index = Index,
                                 _bookMarkThreshold = _bookMarkThreshold,
                                 _currData = _currData,
                                 _bookMarkMap = new SortedDictionary<int, int>(_bookMarkMap)
                             };
            }

            #endregion

            private void BookMarkIfNeeded()
            {
                // Records entries 0, T, 2T, ... only when the threshold is positive; an index
                // already present keeps its offset.
                if (_bookMarkThreshold <= 0 || Index%_bookMarkThreshold != 0)
                    return;

                if (!_bookMarkMap.ContainsKey(Index))
                    _bookMarkMap.Add(Index, _readOffset);
            }
        }

        /// <summary>
        /// In-memory copy of the 12-byte header. MaxOffset never changes after construction, while
        /// Write moves the other two offsets.
        /// </summary>
        private sealed class CircularFileHeader
        {
            private readonly int _maxOffset;

            public int ReadOffset { get; set; }

            public int WriteOffset { get; set; }

            public int MaxOffset
            {
                get { return _maxOffset; }
            }

            public CircularFileHeader(int readOffset, int writeOffset, int maxOffset)
            {
                ReadOffset = readOffset;
                WriteOffset = writeOffset;
                _maxOffset = maxOffset;
            }
        }

        #endregion Methods
    }
}
