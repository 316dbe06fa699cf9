// Stand-in for CriFsV2Lib (not served by any registry here), with only what the mod's GameDataFiles calls.
// P5R's own decryption is not reproduced: the function handed out leaves the bytes as they are.
using CriFsV2Lib.Definitions;

namespace CriFsV2Lib
{
    public sealed class CriFsLib
    {
        public static CriFsLib Instance { get; } = new CriFsLib();

        public DecryptionFunction GetKnownDecryptionFunction(KnownDecryptionFunction game) => _ => { };
    }
}

namespace CriFsV2Lib.Definitions
{
    public enum KnownDecryptionFunction { P5R }

    /// <summary>Decrypts an extracted file's bytes in place.</summary>
    public delegate void DecryptionFunction(byte[] data);
}

namespace CriFsV2Lib.Definitions.Structs
{
    /// <summary>A file in a CPK archive: where it is, and where its bytes start and how many there are.</summary>
    public struct CpkFile
    {
        public string? Directory { get; set; }
        public string? FileName { get; set; }
        public long Offset { get; set; }
        public int FileSize { get; set; }
        public int ExtractSize { get; set; }
    }
}
