// Stand-in for the EasyIO endian I/O library, which no registry serves: a small working
// replacement written from class1's calls, with only the members class1 calls.
using System.IO;
using System.Text;

namespace EasyIO
{
    public class Class1
    {
        public enum EndianType
        {
            BigEndian
        }

        //File opened for reading and writing, made when it is missing
        public class EndianIO
        {
            private string path;
            public Stream Stream;

            public EndianIO(string path, EndianType type)
            {
                this.path = path;
            }

            public void Open()
            {
                Stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            }

            public void Close()
            {
                Stream.Close();
            }
        }

        public class EndianReader : BinaryReader
        {
            public EndianReader(Stream stream, EndianType type) : base(stream, Encoding.ASCII)
            {
            }

            public override ushort ReadUInt16()
            {
                byte[] b = ReadBytes(2);
                return (ushort)((b[0] << 8) | b[1]);
            }

            public override uint ReadUInt32()
            {
                byte[] b = ReadBytes(4);
                return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
            }

            //n bytes as ASCII
            public string ReadAsciiString(int length)
            {
                return Encoding.ASCII.GetString(ReadBytes(length));
            }
        }

        //Write(string) is BinaryWriter's: a length byte, then the characters
        public class EndianWriter : BinaryWriter
        {
            public EndianWriter(Stream stream, EndianType type) : base(stream, Encoding.ASCII)
            {
            }

            public override void Write(ushort value)
            {
                Write(new byte[] { (byte)(value >> 8), (byte)value });
            }

            public override void Write(uint value)
            {
                Write(new byte[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value });
            }
        }
    }
}
