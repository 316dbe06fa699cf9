// Stand-in for CriFsV2Lib's CPK reader (not served by any registry here): reads the CPK layout's
// @UTF tables and stored files. Compressed (CRILAYLA) files and encrypted tables are refused.
using System.Text;
using CriFsV2Lib.Definitions;
using CriFsV2Lib.Definitions.Structs;

namespace CriFsV2Lib.Utilities.Parsing
{
    /// <summary>An extracted file's bytes.</summary>
    public sealed class ExtractedFile : IDisposable
    {
        private readonly byte[] _data;

        public ExtractedFile(byte[] data) => _data = data;

        public Span<byte> Span => _data;

        public void Dispose() { }
    }

    public static class CpkHelper
    {
        /// <summary>Every file that the archive's table of contents lists.</summary>
        public static CpkFile[] GetFilesFromStream(Stream stream)
        {
            if (Encoding.ASCII.GetString(ReadAt(stream, 0, 4)) != "CPK ")
                throw new InvalidDataException("This is not a CPK archive.");
            var header = ReadTable(stream, 0x10)[0];
            long toc = Convert.ToInt64(header["TocOffset"]);
            long content = Math.Min(toc, Convert.ToInt64(header["ContentOffset"]));
            return ReadTable(stream, toc + 0x10).Select(row => new CpkFile
            {
                Directory = row["DirName"] as string,
                FileName = row["FileName"] as string,
                Offset = content + Convert.ToInt64(row["FileOffset"]),
                FileSize = Convert.ToInt32(row["FileSize"]),
                ExtractSize = Convert.ToInt32(row["ExtractSize"]),
            }).ToArray();
        }

        /// <summary>The file's bytes, decrypted.</summary>
        public static ExtractedFile ExtractFile(ref CpkFile file, Stream stream, DecryptionFunction? decrypt)
        {
            if (file.FileSize < file.ExtractSize)
                throw new NotSupportedException($"{file.Directory}/{file.FileName} is compressed (CRILAYLA), which is not read here.");
            byte[] data = ReadAt(stream, file.Offset, file.FileSize);
            decrypt?.Invoke(data);
            return new ExtractedFile(data);
        }

        // An @UTF table at the offset, as a row of column values each.
        private static List<Dictionary<string, object?>> ReadTable(Stream stream, long offset)
        {
            if (Encoding.ASCII.GetString(ReadAt(stream, offset, 4)) != "@UTF")
                throw new NotSupportedException("The CPK's table is encrypted or damaged, which is not read here.");
            // Every offset inside the table counts from its 8th byte, index 0 here.
            byte[] t = ReadAt(stream, offset + 8, (int)Number(ReadAt(stream, offset + 4, 4), 0, 4));
            int rowsAt = (int)Number(t, 2, 2), strings = (int)Number(t, 4, 4), data = (int)Number(t, 8, 4);
            int columnCount = (int)Number(t, 16, 2), rowWidth = (int)Number(t, 18, 2), rowCount = (int)Number(t, 20, 4);
            var columns = new List<(byte flag, string name, object? value)>();
            int pos = 0x18;
            for (int c = 0; c < columnCount; c++)
            {
                byte flag = t[pos];
                string name = Text(t, strings + (int)Number(t, pos + 1, 4));
                pos += 5;
                columns.Add((flag, name, (flag & 0xF0) == 0x30 ? Value(t, ref pos, flag & 0x0F, strings, data) : null));
            }
            var rows = new List<Dictionary<string, object?>>();
            for (int r = 0; r < rowCount; r++)
            {
                pos = rowsAt + r * rowWidth;
                var row = new Dictionary<string, object?>();
                foreach (var (flag, name, value) in columns)
                    row[name] = (flag & 0xF0) == 0x50 ? Value(t, ref pos, flag & 0x0F, strings, data) : value;
                rows.Add(row);
            }
            return rows;
        }

        // A value of the type at pos, moving pos past it.
        private static object? Value(byte[] t, ref int pos, int type, int strings, int data)
        {
            int size = type switch { 0 or 1 => 1, 2 or 3 => 2, 4 or 5 or 8 or 0xA => 4, 6 or 7 or 0xB => 8,
                _ => throw new NotSupportedException($"The CPK's table has a column of unknown type {type}.") };
            ulong v = Number(t, pos, size);
            pos += size;
            return type switch
            {
                0 => (byte)v, 1 => (sbyte)v, 2 => (ushort)v, 3 => (short)v, 4 => (uint)v, 5 => (int)v, 6 => v, 7 => (long)v,
                8 => BitConverter.ToSingle(BitConverter.GetBytes((uint)v), 0),
                0xA => Text(t, strings + (int)v),
                _ => t.Skip(data + (int)(v >> 32)).Take((int)(uint)v).ToArray(),
            };
        }

        // A big-endian unsigned number.
        private static ulong Number(byte[] bytes, int at, int size)
        {
            ulong v = 0;
            for (int i = 0; i < size; i++)
                v = v << 8 | bytes[at + i];
            return v;
        }

        private static string Text(byte[] t, int at) => Encoding.UTF8.GetString(t, at, Array.IndexOf(t, (byte)0, at) - at);

        private static byte[] ReadAt(Stream stream, long offset, int count)
        {
            stream.Position = offset;
            return new BinaryReader(stream).ReadBytes(count);
        }
    }
}
