// Stand-in for the BerLib part of the Ember+ library (not served by any package registry):
// BER-style tags, lengths and byte buffers, written from this project's callers.
using System;
using System.Collections.Generic;

namespace BerLib
{
    public class BerException : Exception
    {
        public BerException(string message) : base(message) { }
    }

    /// <summary>A tag: class bits (0x00 universal, 0x40 application, 0x80 context) and number.</summary>
    public struct BerTag
    {
        public const byte Universal = 0x00, Application = 0x40, Context = 0x80;
        private const string ClassLetters = "UACP";

        public BerTag(byte tagClass, uint number)
        {
            Class = tagClass;
            Number = number;
        }

        public byte Class { get; }
        public uint Number { get; }

        public static BerTag ContextTag(uint number) => new BerTag(Context, number);

        /// <summary>"C2" for context tag 2, "A7" for application tag 7: also the XML element name.</summary>
        public override string ToString() => ClassLetters[Class >> 6] + Number.ToString();

        public static BerTag Parse(string text)
        {
            int letter = text.Length > 1 ? ClassLetters.IndexOf(text[0]) : -1;
            if (letter < 0 || !uint.TryParse(text.Substring(1), out uint number))
                throw new BerException("Invalid tag: " + text);
            return new BerTag((byte)(letter << 6), number);
        }
    }

    public interface IBerOutput
    {
        void WriteByte(byte value);
    }

    public class BerMemoryOutput : IBerOutput
    {
        public List<byte> Memory { get; } = new List<byte>();

        public void WriteByte(byte value) => Memory.Add(value);
    }

    public static class BerEncoding
    {
        public static void WriteTag(IBerOutput output, BerTag tag, bool constructed)
        {
            byte first = (byte)(tag.Class | (constructed ? 0x20 : 0));
            if (tag.Number < 31)
            {
                output.WriteByte((byte)(first | tag.Number));
                return;
            }
            output.WriteByte((byte)(first | 31));
            var groups = new Stack<byte>();
            for (uint n = tag.Number; groups.Count == 0 || n > 0; n >>= 7)
                groups.Push((byte)(n & 0x7F));
            while (groups.Count > 1)
                output.WriteByte((byte)(groups.Pop() | 0x80));
            output.WriteByte(groups.Pop());
        }

        public static void WriteTlv(IBerOutput output, BerTag tag, bool constructed, IList<byte> content)
        {
            WriteTag(output, tag, constructed);
            int length = content.Count;
            if (length < 0x80)
                output.WriteByte((byte)length);
            else
            {
                var bytes = BitConverter.GetBytes(length);
                int count = length > 0xFFFFFF ? 4 : length > 0xFFFF ? 3 : length > 0xFF ? 2 : 1;
                output.WriteByte((byte)(0x80 | count));
                for (int i = count - 1; i >= 0; i--)
                    output.WriteByte(bytes[i]);
            }
            foreach (var b in content)
                output.WriteByte(b);
        }
    }

    public class BerMemoryInput
    {
        private readonly IList<byte> _bytes;

        public BerMemoryInput(IList<byte> bytes)
        {
            _bytes = bytes;
        }

        public int Position { get; private set; }
        public int Length => _bytes.Count;

        public byte ReadByte()
        {
            if (Position >= _bytes.Count)
                throw new BerException("Unexpected end of data at " + Position);
            return _bytes[Position++];
        }
    }

    /// <summary>The header of the TLV just read: its tag, type and where its content ends.</summary>
    public abstract class BerReaderBase
    {
        protected BerReaderBase(BerMemoryInput input)
        {
            Input = input;
        }

        protected BerMemoryInput Input { get; }

        public BerTag Tag { get; protected set; }
        public uint Type { get; protected set; }
        public bool IsContainer { get; protected set; }
        public int ContentEnd { get; protected set; }
        public int Position => Input.Position;

        protected BerTag ReadTag(out bool constructed)
        {
            byte first = Input.ReadByte();
            constructed = (first & 0x20) != 0;
            uint number = (uint)(first & 0x1F);
            if (number == 31)
            {
                number = 0;
                byte next;
                int count = 0;
                do
                {
                    if (++count > 5)
                        throw new BerException("Tag number too long");
                    next = Input.ReadByte();
                    number = (number << 7) | (uint)(next & 0x7F);
                } while ((next & 0x80) != 0);
            }
            return new BerTag((byte)(first & 0xC0), number);
        }

        /// <summary>Reads a definite length and returns the position where that content ends.</summary>
        protected int ReadContentEnd(int limit)
        {
            int length = Input.ReadByte();
            if ((length & 0x80) != 0)
            {
                int count = length & 0x7F;
                // This stub rejects the indefinite length form (a first length byte of 0x80) with
                // BerException, while BER permits it and the Ember+ library reads it, so
                // containers encoded that way do not decode here.
                if (count == 0 || count > 4)
                    throw new BerException("Unsupported length form");
                length = 0;
                for (int i = 0; i < count; i++)
                    length = (length << 8) | Input.ReadByte();
            }
            if (length < 0 || Input.Position + length > limit)
                throw new BerException("Length " + length + " runs past the end of its container");
            return Input.Position + length;
        }
    }
}
