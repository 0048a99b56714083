/*
 * Stand-in for the Halfling engine library's message buffer: one MemoryStream with a writer and a
 * reader over it, all sharing its position. A true argument first goes back to the start; for the
 * writer that also drops the old contents.
 */
using System;
using System.IO;

namespace Halfling.Network
{
    public class MessageData : IDisposable
    {
        readonly MemoryStream _stream = new MemoryStream();
        readonly BinaryWriter _writer;
        readonly BinaryReader _reader;

        MessageData()
        {
            _writer = new BinaryWriter(_stream);
            _reader = new BinaryReader(_stream);
        }

        public static MessageData Alloc() => new MessageData();

        internal static MessageData FromBytes(ReadOnlySpan<byte> bytes)
        {
            var data = new MessageData();
            data._stream.Write(bytes);
            data._stream.Position = 0;
            return data;
        }

        /// <summary>
        /// The whole message, whatever the current position.
        /// </summary>
        internal ReadOnlySpan<byte> Bytes => new ReadOnlySpan<byte>(_stream.GetBuffer(), 0, (int)_stream.Length);

        public BinaryWriter GetWriter(bool reset)
        {
            if (reset)
                _stream.SetLength(0);
            return _writer;
        }

        public BinaryReader GetReader(bool reset)
        {
            GetStream(reset);
            return _reader;
        }

        public MemoryStream GetStream(bool reset)
        {
            if (reset)
                _stream.Position = 0;
            return _stream;
        }

        public void Dispose()
        {
            _stream.Dispose();
        }
    }
}
