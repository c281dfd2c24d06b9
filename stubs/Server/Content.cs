// Stand-in for the portal server's web content and files (see Portal.cs): plain HTML pages, PNG images
// (blank placeholders and a trip's route) and the dongle firmware zip built from the HEX file it ships.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;

namespace PortalServer
{
    static class Content
    {
        internal static string Page(string title, params string[] parts)
        {
            return $"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>{WebUtility.HtmlEncode(title)}</title></head><body><h1>{WebUtility.HtmlEncode(title)}</h1>{string.Join("", parts)}</body></html>";
        }

        internal static string Table(params (string Name, string Value)[] rows)
        {
            return "<table>" + string.Concat(rows.Select(r => $"<tr><th>{WebUtility.HtmlEncode(r.Name)}</th><td>{WebUtility.HtmlEncode(r.Value)}</td></tr>")) + "</table>";
        }

        internal static byte[] BlankPng(int size, byte grey)
        {
            var pixels = new byte[size, size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                    pixels[y, x] = grey;
            return Png(pixels);
        }

        /// <summary>The route's fixes as black dots on white, scaled into a size × size square (north up).</summary>
        internal static byte[] RoutePng(IReadOnlyList<Fix> fixes, int size)
        {
            var pixels = new byte[size, size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                    pixels[y, x] = 255;
            double minLat = fixes.Min(f => f.Latitude), maxLat = fixes.Max(f => f.Latitude);
            double minLon = fixes.Min(f => f.Longitude), maxLon = fixes.Max(f => f.Longitude);
            double span = Math.Max(Math.Max(maxLat - minLat, maxLon - minLon), 1e-9);
            foreach (var f in fixes)
            {
                int x = (int)((f.Longitude - minLon) / span * (size - 5)) + 2;
                int y = size - 3 - (int)((f.Latitude - minLat) / span * (size - 5));
                pixels[y, x] = pixels[y, x + 1] = pixels[y + 1, x] = pixels[y + 1, x + 1] = 0;
            }
            return Png(pixels);
        }

        /// <summary>An 8-bit greyscale PNG: signature, IHDR, one zlib IDAT of unfiltered rows, IEND.</summary>
        static byte[] Png(byte[,] pixels)
        {
            int height = pixels.GetLength(0), width = pixels.GetLength(1);
            var raw = new MemoryStream();
            for (int y = 0; y < height; y++)
            {
                raw.WriteByte(0);
                for (int x = 0; x < width; x++)
                    raw.WriteByte(pixels[y, x]);
            }
            var packed = new MemoryStream();
            using (var z = new ZLibStream(packed, CompressionLevel.Optimal, true))
                z.Write(raw.ToArray());
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var header = new byte[13];
            BigEndian(header, 0, (uint)width);
            BigEndian(header, 4, (uint)height);
            header[8] = 8; // bit depth; colour type 0 (grey), compression, filter, interlace 0
            Chunk(png, "IHDR", header);
            Chunk(png, "IDAT", packed.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        static void Chunk(Stream s, string type, byte[] data)
        {
            var head = new byte[8];
            BigEndian(head, 0, (uint)data.Length);
            Encoding.ASCII.GetBytes(type, 0, 4, head, 4);
            s.Write(head);
            s.Write(data);
            var crc = new byte[4];
            BigEndian(crc, 0, Crc32(head.Skip(4).Concat(data)));
            s.Write(crc);
        }

        static uint Crc32(IEnumerable<byte> bytes)
        {
            uint crc = 0xFFFFFFFF;
            foreach (var b in bytes)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return ~crc;
        }

        static void BigEndian(byte[] buffer, int at, uint value)
        {
            buffer[at] = (byte)(value >> 24);
            buffer[at + 1] = (byte)(value >> 16);
            buffer[at + 2] = (byte)(value >> 8);
            buffer[at + 3] = (byte)value;
        }
    }

    /// <summary>
    /// The firmware data: the folder's "Firmware-NNNN.hex" with the highest build NNNN. Its name without
    /// the extension is the BuildId and the LatestDongleFirmware answer; the app reads the build as
    /// Substring(9) ("Firmware-" is 9 characters) against the tag's revision Substring(16, 4).
    /// </summary>
    public class Firmware
    {
        readonly string hexPath;

        public Firmware(string folder)
        {
            hexPath = Directory.GetFiles(folder, "Firmware-*.hex").OrderBy(p => int.Parse(Path.GetFileNameWithoutExtension(p).Substring(9))).Last();
        }

        public string BuildId => Path.GetFileNameWithoutExtension(hexPath);
        public int Build => int.Parse(BuildId.Substring(9));

        /// <summary>A zip with index.dat {BuildId, ApplicationHexFile} and that Intel HEX entry.</summary>
        public byte[] Zip()
        {
            var hexName = Path.GetFileName(hexPath);
            var zip = new MemoryStream();
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                using (var index = new StreamWriter(archive.CreateEntry("index.dat").Open()))
                    index.Write(JsonSerializer.Serialize(new { BuildId, ApplicationHexFile = hexName }));
                using (var entry = archive.CreateEntry(hexName).Open())
                    entry.Write(File.ReadAllBytes(hexPath));
            }
            return zip.ToArray();
        }
    }
}
