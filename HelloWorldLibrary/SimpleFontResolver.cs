/*
 * Maps a requested typeface to a font file on this machine for PDFsharp. The first lookup scans
 * the system font folder and the shared Unix font folder once. It reads each .ttf or .otf file's
 * family and subfamily names straight from its binary name table and caches the list in a static
 * field that every instance shares. ResolveTypeface searches that list and returns the file path
 * as the face name. GetFont later turns that same path back into bytes, so both methods depend on
 * a face name being a readable path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using PdfSharp.Fonts;

namespace HelloWorldLibrary
{
    /// <summary>
    /// Resolves PDFsharp typefaces to the system's TrueType/OpenType files, matched by the family
    /// and style names that each file carries in its name table. The face name is the file path.
    /// </summary>
    public class SimpleFontResolver : IFontResolver
    {
        // Families tried in order when the requested one has no file here (Arial on Linux).
        // Liberation Sans has Arial's metrics.
        private static readonly string[] FallbackFamilies = { "Liberation Sans", "DejaVu Sans" };

        /// <summary>
        /// Filled once by GetFaces and shared by every resolver; null means the folders have not
        /// been scanned yet.
        /// </summary>
        private static List<(string Path, string Family, bool Bold, bool Italic)> _faces;

        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
        {
            // The requested family is tried first, then the fallbacks in array order; the first
            // family with any face here decides the result, even when its styles must be
            // simulated.
            foreach (string family in new[] { familyName }.Concat(FallbackFamilies))
            {
                // Family names compare ordinally and ignore case, so any casing of a family finds
                // the same faces.
                var faces = GetFaces().Where(f => string.Equals(f.Family, family, StringComparison.OrdinalIgnoreCase)).ToList();
                if (faces.Count == 0) continue;

                var exact = faces.FirstOrDefault(f => f.Bold == bold && f.Italic == italic);
                // FirstOrDefault on a value tuple yields a default tuple, not null, when nothing
                // matches, so a null Path is the no-match test.
                if (exact.Path != null) return new FontResolverInfo(exact.Path);

                // A style with no file of its own is simulated from the regular face.
                var regular = faces.FirstOrDefault(f => !f.Bold && !f.Italic);
                // A family with no plain face falls back to whichever of its faces was listed
                // first.
                if (regular.Path == null) regular = faces[0];
                // Only the styles the chosen face lacks are simulated: bold italic asked of a
                // family with just a regular file gives that file with both flags set.
                return new FontResolverInfo(regular.Path, bold && !regular.Bold, italic && !regular.Italic);
            }
            // Null when neither the requested family nor any fallback has a file.
            return null;
        }

        public byte[] GetFont(string faceName)
        {
            // The whole file is read on every call.
            return File.ReadAllBytes(faceName);
        }

        private static List<(string Path, string Family, bool Bold, bool Italic)> GetFaces()
        {
            // After the first scan the same list is returned, so fonts installed later are not
            // seen.
            if (_faces != null) return _faces;

            var faces = new List<(string Path, string Family, bool Bold, bool Italic)>();
            var folders = new[] { Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "/usr/share/fonts" };
            // A folder that does not exist is filtered out, so the scan still covers whichever
            // folder is present.
            foreach (string folder in folders.Where(Directory.Exists))
            {
                foreach (string path in Directory.EnumerateFiles(folder, "*.*", SearchOption.AllDirectories))
                {
                    string ext = Path.GetExtension(path).ToLowerInvariant();
                    // The extension is lowercased first, so .TTF and .OTF files count too.
                    if (ext != ".ttf" && ext != ".otf") continue;
                    try
                    {
                        var (family, subfamily) = ReadNames(path);
                        // A file with no matching family record cannot be found by name and is
                        // left out.
                        if (family == null) continue;
                        subfamily = (subfamily ?? "").ToLowerInvariant();
                        // Style flags come from substrings of the lowercased subfamily: "Bold
                        // Italic" sets both, "Oblique" counts as italic and "SemiBold" also counts
                        // as bold.
                        faces.Add((path, family, subfamily.Contains("bold"),
                                   subfamily.Contains("italic") || subfamily.Contains("oblique")));
                    }
                    catch (IOException) { /* unreadable file: not a candidate */ }
                    catch (UnauthorizedAccessException) { }
                }
            }
            // Assigned only after the full scan, so the cache never holds a partial list.
            _faces = faces;
            return faces;
        }

        /// <summary>
        /// Reads the family (name id 1) and subfamily (name id 2) from the font's name table, in
        /// its Windows English records.
        /// </summary>
        private static (string family, string subfamily) ReadNames(string path)
        {
            using (var reader = new BinaryReader(File.OpenRead(path)))
            {
                // Skips the 4-byte version field; the table count is the next big-endian 16-bit
                // value.
                reader.BaseStream.Position = 4;
                int numTables = ReadUInt16(reader);
                for (int i = 0; i < numTables; i++)
                {
                    // Table directory entries follow the 12-byte header, 16 bytes each: tag,
                    // checksum, offset, length.
                    reader.BaseStream.Position = 12 + i * 16;
                    string tag = Encoding.ASCII.GetString(reader.ReadBytes(4));
                    if (tag != "name") continue;

                    reader.ReadBytes(4); // checksum
                    long tableStart = ReadUInt32(reader);
                    // Skips the 2-byte format field; next come the record count and the string
                    // storage offset, relative to the table start.
                    reader.BaseStream.Position = tableStart + 2;
                    int count = ReadUInt16(reader);
                    long stringsStart = tableStart + ReadUInt16(reader);

                    string family = null, subfamily = null;
                    for (int r = 0; r < count; r++)
                    {
                        // Name records follow the 6-byte table header, 12 bytes each: platform,
                        // encoding, language, name id, length, offset.
                        reader.BaseStream.Position = tableStart + 6 + r * 12;
                        int platform = ReadUInt16(reader);
                        ReadUInt16(reader); // encoding
                        int language = ReadUInt16(reader);
                        int nameId = ReadUInt16(reader), length = ReadUInt16(reader), offset = ReadUInt16(reader);
                        // Records of other platforms or languages are skipped, so a font carrying
                        // only those gives null names.
                        if (platform != 3 || language != 0x409 || (nameId != 1 && nameId != 2)) continue;

                        reader.BaseStream.Position = stringsStart + offset;
                        // These records hold UTF-16 big-endian text.
                        string value = Encoding.BigEndianUnicode.GetString(reader.ReadBytes(length));
                        // When several records share an id, the last one read wins.
                        if (nameId == 1) family = value; else subfamily = value;
                    }
                    return (family, subfamily);
                }
            }
            // Reached when the font has no "name" table.
            return (null, null);
        }

        private static int ReadUInt16(BinaryReader reader)
        {
            byte[] b = reader.ReadBytes(2);
            // Big-endian, so bytes 0x01 0x02 give 258; a short read at end of file gives 0, so a
            // truncated header yields zero tables and no names instead of an exception.
            return b.Length < 2 ? 0 : (b[0] << 8) | b[1];
        }

        private static long ReadUInt32(BinaryReader reader)
        {
            // Two big-endian halves: high 0x0001 and low 0x0200 give 0x10200, that is 66048.
            return ((long)ReadUInt16(reader) << 16) | (uint)ReadUInt16(reader);
        }
    }
}
