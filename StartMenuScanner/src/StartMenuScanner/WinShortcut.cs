/*
 * Parses a shortcut file into a target path and, for a .lnk, its arguments. A .url is read as
 * text, taking what follows its first URL= line. A .lnk is walked as the binary Shell Link layout:
 * the header flags, an optional ID list skipped by its size, an optional LinkInfo giving a local
 * path, then the counted string blocks. Any exception is logged and yields null.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace StartMenuScanner.StartMenuScanner
{
    /// <summary>
    /// Reads a shortcut's target: a .lnk in the Shell Link binary format, or the URL= line of a .url.
    /// </summary>
    public class WinShortcut
    {
        public string TargetPath { get; set; }
        public string Arguments { get; set; }

        /// <summary>
        /// Header flag bits, read from offset 0x14: an ID list is present, a LinkInfo is present,
        /// and the strings are UTF-16.
        /// </summary>
        private const int HasLinkTargetIDList = 0x1, HasLinkInfo = 0x2, IsUnicode = 0x80;

        /// <summary>
        /// Returns null when the file can't be read as a shortcut.
        /// </summary>
        public static WinShortcut ParseShortcut(string file)
        {
            try
            {
                if (Path.GetExtension(file).Equals(".url", StringComparison.OrdinalIgnoreCase))
                {
                    var url = File.ReadAllLines(file).FirstOrDefault(l => l.StartsWith("URL=", StringComparison.OrdinalIgnoreCase));
                    return url == null ? null : new WinShortcut { TargetPath = url.Substring(4) };
                }

                using (var reader = new BinaryReader(File.OpenRead(file)))
                {
                    // The first four bytes hold the header size, which is 0x4C in a link file;
                    // anything else returns null.
                    if (reader.ReadInt32() != 0x4C)
                    {
                        return null;
                    }

                    reader.BaseStream.Position = 0x14;
                    var flags = reader.ReadInt32();
                    // The header ends at 0x4C; the ID list's two-byte size counts only the bytes
                    // after it, so adding it lands on the next block.
                    reader.BaseStream.Position = 0x4C;
                    if ((flags & HasLinkTargetIDList) != 0)
                    {
                        reader.BaseStream.Position += reader.ReadUInt16();
                    }

                    var shortcut = new WinShortcut();
                    if ((flags & HasLinkInfo) != 0)
                    {
                        var start = reader.BaseStream.Position;
                        var size = reader.ReadInt32();
                        reader.ReadInt32(); // header size
                        var infoFlags = reader.ReadInt32();
                        reader.ReadInt32(); // volume id offset
                        var basePathOffset = reader.ReadInt32();
                        reader.ReadInt32(); // network link offset
                        var suffixOffset = reader.ReadInt32();
                        // Bit 0x1 marks a local base path; the target is that path plus the
                        // suffix, both zero-terminated ANSI strings at offsets from the LinkInfo
                        // start.
                        if ((infoFlags & 0x1) != 0)
                        {
                            shortcut.TargetPath = ReadAnsi(reader, start + basePathOffset) + ReadAnsi(reader, start + suffixOffset);
                        }

                        // ReadAnsi moved the stream, so this jumps past the whole LinkInfo by its
                        // own size.
                        reader.BaseStream.Position = start + size;
                    }

                    // String data in order: name, relative path, working dir, arguments.
                    var unicode = (flags & IsUnicode) != 0;
                    for (var i = 0; i < 4; i++)
                    {
                        // Bits 0x4 through 0x20 mark which strings are present, e.g. i = 3 tests
                        // 0x4 << 3 = 0x20 for arguments; absent strings take no bytes.
                        if ((flags & (0x4 << i)) == 0)
                        {
                            continue;
                        }

                        var count = reader.ReadUInt16();
                        // The count is in characters, so UTF-16 reads two bytes each.
                        var text = unicode ? Encoding.Unicode.GetString(reader.ReadBytes(count * 2)) : Encoding.Default.GetString(reader.ReadBytes(count));
                        if (i == 1 && shortcut.TargetPath == null)
                        {
                            // The relative path is used only when LinkInfo gave no target, and is
                            // resolved against the shortcut's own folder.
                            shortcut.TargetPath = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file), text));
                        }
                        else if (i == 3)
                        {
                            shortcut.Arguments = text;
                        }
                    }

                    return shortcut;
                }
            }
            catch (Exception ex)
            {
                Logging.Logger.Log(Logging.Logger.LogSeverity.Error, "ParseShortcut has exception: " + ex.Message);
                return null;
            }
        }

        private static string ReadAnsi(BinaryReader reader, long position)
        {
            reader.BaseStream.Position = position;
            var bytes = new System.Collections.Generic.List<byte>();
            // Reads up to a zero byte; running off the end throws, which ParseShortcut catches.
            for (byte b; (b = reader.ReadByte()) != 0;)
            {
                bytes.Add(b);
            }

            return Encoding.Default.GetString(bytes.ToArray());
        }
    }
}
