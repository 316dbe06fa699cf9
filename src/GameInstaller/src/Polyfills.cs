// Members that the code calls and .NET Framework 4.8 lacks.
namespace System.Runtime.CompilerServices
{
    internal static class IsExternalInit { }
}

namespace P5RAccessInstaller
{
    internal static class Polyfills
    {
        extension(Path)
        {
            /// <summary>On Windows a drive letter with a separator, or a UNC path; where the separator is '/', a path from the root.</summary>
            public static bool IsPathFullyQualified(string path) => Path.DirectorySeparatorChar == '/'
                ? path.StartsWith("/", StringComparison.Ordinal)
                : path.StartsWith(@"\\", StringComparison.Ordinal)
                    || (path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && (path[2] == '\\' || path[2] == '/'));
        }

        extension(File)
        {
            public static void Move(string source, string destination, bool overwrite)
            {
                if (overwrite && File.Exists(destination))
                    File.Delete(destination);
                File.Move(source, destination);
            }
        }
    }
}
