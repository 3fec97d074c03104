/*
 * Stand-in for Crestron Home's driver SDK (not the real SDK): the processor's file API, as thin
 * layers over System.IO. The application root is the working folder and the application directory
 * is the folder the driver's assembly was loaded from.
 */
using System;
using System.Text;

namespace Crestron.SimplSharp.CrestronIO
{
    /// <summary>How a <see cref="FileStream"/> opens its file.</summary>
    public enum FileMode
    {
        Append = System.IO.FileMode.Append,
    }

    /// <summary>What a <see cref="FileStream"/> may do with its file.</summary>
    public enum FileAccess
    {
        Write = System.IO.FileAccess.Write,
    }

    /// <summary>The processor's well-known folders.</summary>
    public static class Directory
    {
        /// <summary>The root the processor's /user folder hangs off: here, the working folder.</summary>
        public static string GetApplicationRootDirectory()
        {
            return System.IO.Directory.GetCurrentDirectory();
        }

        /// <summary>The folder the driver runs from.</summary>
        public static string GetApplicationDirectory()
        {
            return AppContext.BaseDirectory;
        }
    }

    /// <summary>Whole-file operations.</summary>
    public static class File
    {
        /// <summary>True when the file is there.</summary>
        public static bool Exists(string path)
        {
            return System.IO.File.Exists(path);
        }

        /// <summary>Removes the file.</summary>
        public static void Delete(string path)
        {
            System.IO.File.Delete(path);
        }

        /// <summary>The whole text of the file.</summary>
        public static string ReadToEnd(string path, Encoding encoding)
        {
            return System.IO.File.ReadAllText(path, encoding);
        }
    }

    /// <summary>Folder and file name handling.</summary>
    public static class Path
    {
        /// <summary>Joins a folder and a name.</summary>
        public static string Combine(string path1, string path2)
        {
            return System.IO.Path.Combine(path1, path2);
        }
    }

    /// <summary>A file opened for reading or writing.</summary>
    public class FileStream : System.IO.FileStream
    {
        /// <summary>Opens the file as the mode and access say.</summary>
        public FileStream(string path, FileMode mode, FileAccess access)
            : base(path, (System.IO.FileMode)mode, (System.IO.FileAccess)access)
        {
        }
    }

    /// <summary>Writes text to a <see cref="FileStream"/>.</summary>
    public class StreamWriter : System.IO.StreamWriter
    {
        /// <summary>Writes to the given stream, in UTF-8.</summary>
        public StreamWriter(FileStream stream)
            : base(stream)
        {
        }
    }
}
