/*
 * Checks whether a device's string and resource tables match one of two known factory profiles.
 * Signature parses each table's fixed header, decodes the entry index and records with a per-file
 * salt, requires the records to cover the payload exactly, and hashes only the decoded logical
 * content. Accepts checks one named table against the known digests, while MatchFactoryProfile
 * reads all ten tables, then the per-language marker files. Any structural failure surfaces as
 * IOException, which both public checks turn into a negative result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
public static class ResourceCompatibility {
    static readonly byte[] Header = {0x41,0x55,0x54,0x4F,0x4F,0x4C,0x01,0,0,0,0,0,0x10,0x01,0,0};
    static readonly byte[] Key = Encoding.ASCII.GetBytes("All Rights Reserved. \nCopyright (c) 2010, AUTOOL CO.,LTD.");
    /// <summary>
    /// The order of these paths matters, because each Digests row is indexed by a path's position
    /// here.
    /// </summary>
    static readonly string[] Paths = {@"Language\CN_OSSTR.BIN",@"Language\CN_SYSTR.BIN",@"Language\EN_OSSTR.BIN",@"Language\EN_SYSTR.BIN",@"Language\RU_OSSTR.BIN",@"Language\RU_SYSTR.BIN",@"Language\TR_OSSTR.BIN",@"Language\TR_SYSTR.BIN",@"Resource\page.bin",@"Resource\file.bin"};
    /// <summary>
    /// These entries run parallel to the rows of Digests and MarkerDigests, and the matched entry
    /// is what MatchFactoryProfile returns; the two Digests rows differ only at positions 2 and 6.
    /// </summary>
    static readonly string[] Versions = { "9.0", "9.1" };
    static readonly string[] Languages = { "CN","EN","RU","TR" };
    static readonly string[][] Digests = {
        new[]{"75b91e73004895f688a225d116678872ef7c0fb57aeda59c89a1a1f1b7ff50cf","a4b5a5e00b9e3b8715a1116600ff23ca25d9d73f2e6ef9c9ca6513e341017e6c","b2d9d320667a9fc48e60d317dc56ad26ad37d126d17d190ee21d4faa68e61c88","bba32d394c3f4989517fac6596bf4ae4c1d42eb0fa358d06e47171b5e60eb37f","62b7c1ce19e946e6f31bce45f6d27b77df122665873f66daa2587d5868dd64f4","29c020e925723661096a5d84a57361864a312c5ae99e5ae824567c2e4217ea43","41783ec2c3884e8c53793e24e634011c4d62ac2c1a9b37bac6183e27fd7ed18c","5f1b25983f5e2a528f98aa202b69563c253f1af05b44a3586d81e305d3f93a79","232a972395d94d5306b1f52ecf797198243e3f6c1a8fb5d3834d8e1af5de1058","e9520c8daece02c7e63acda1e97c5c868f1684787a62b0d530f8aaf640093e6f"},
        new[]{"75b91e73004895f688a225d116678872ef7c0fb57aeda59c89a1a1f1b7ff50cf","a4b5a5e00b9e3b8715a1116600ff23ca25d9d73f2e6ef9c9ca6513e341017e6c","f1c5a4a52e30e587f9396fe4835641348c4b1de60cd90cb8a535b16225ff4c2b","bba32d394c3f4989517fac6596bf4ae4c1d42eb0fa358d06e47171b5e60eb37f","62b7c1ce19e946e6f31bce45f6d27b77df122665873f66daa2587d5868dd64f4","29c020e925723661096a5d84a57361864a312c5ae99e5ae824567c2e4217ea43","593bea48c23820c114de2c27b36d19078fdd17851dbc80318c6e630ec5dcc75c","5f1b25983f5e2a528f98aa202b69563c253f1af05b44a3586d81e305d3f93a79","232a972395d94d5306b1f52ecf797198243e3f6c1a8fb5d3834d8e1af5de1058","e9520c8daece02c7e63acda1e97c5c868f1684787a62b0d530f8aaf640093e6f"}};
    /// <summary>
    /// These digests are indexed by profile and then by position in Languages.
    /// </summary>
    static readonly string[][] MarkerDigests = {
        new[]{"7eb70257593da06f682a3ddda54a9d260d4fc514f645237f5ca74b08f8da61a6","7eb70257593da06f682a3ddda54a9d260d4fc514f645237f5ca74b08f8da61a6","7eb70257593da06f682a3ddda54a9d260d4fc514f645237f5ca74b08f8da61a6","7eb70257593da06f682a3ddda54a9d260d4fc514f645237f5ca74b08f8da61a6"},
        new[]{"7eb70257593da06f682a3ddda54a9d260d4fc514f645237f5ca74b08f8da61a6","7eb70257593da06f682a3ddda54a9d260d4fc514f645237f5ca74b08f8da61a6","7eb70257593da06f682a3ddda54a9d260d4fc514f645237f5ca74b08f8da61a6","7eb70257593da06f682a3ddda54a9d260d4fc514f645237f5ca74b08f8da61a6"}
    };
    // Accepts the known resource framing and validates the logical string
    // content rather than the original file's random-looking padding ciphertext.
    internal static string Hash(byte[] bytes) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
    static IOException Invalid() { return new IOException("Не распознана полная структура строкового ресурса Master."); }
    /// <summary>
    /// The at &gt;= 32 guard keeps decoding out of the header, because bytes 20..31 act as a
    /// 12-byte salt. For index 13, index%12 is 1, so the byte is XORed with the key and with 255,
    /// has its nibbles swapped, and then has data[21]^data[30] subtracted modulo 256.
    /// </summary>
    static byte[] Decode(byte[] data, int at, int count) {
        if (at < 32 || count < 0 || (long)at + count > data.Length) throw Invalid();
        byte[] output = new byte[count];
        for (int index = 0; index < count; index++) {
            int masked = data[at+index] ^ Key[index % Key.Length] ^ 255;
            masked = ((masked >> 4) | (masked << 4)) & 255;
            output[index] = (byte)((masked - (data[20+index%12] ^ data[31-index%12])) & 255);
        }
        return output;
    }
    static int Index(string path) {
        if (path == null) return -1;
        // Forward slashes are accepted by converting them to backslashes, and the match ignores
        // case.
        string normalized = path.Replace('/', '\\');
        for (int i = 0; i < Paths.Length; i++) if (string.Equals(Paths[i], normalized, StringComparison.OrdinalIgnoreCase)) return i;
        return -1;
    }
    public static bool IsTablePath(string path) { return Index(path) >= 0; }
    public static string Signature(byte[] data) {
        // Files of 32 bytes or less, or larger than 1 MiB, are rejected before any indexing.
        if (data == null || data.Length <= 32 || data.Length > 1048576) throw Invalid();
        for (int i=0;i<Header.Length;i++) if (data[i]!=Header[i]) throw Invalid();
        // The entry count is a 24-bit big-endian value, so bytes 00 00 02 give 2 entries.
        int count=(data[16]<<16)|(data[17]<<8)|data[18];
        if (count<1 || count>4096 || data[19]!=6) throw Invalid();
        // Each entry takes 10 bytes after the 32-byte header, so a count of 2 puts the payload at
        // 52, and at least one payload byte must follow.
        int payload=32+count*10; if (payload>=data.Length) throw Invalid();
        var ids=new HashSet<string>(StringComparer.Ordinal); var ranges=new List<KeyValuePair<int,int>>();
        using (var logical=new MemoryStream()) {
        for (int item=0;item<count;item++) {
            // The ids are decoded and compared as Base64 text, so a repeated id rejects the whole
            // file.
            byte[] id=Decode(data,32+item*10,6),raw=Decode(data,38+item*10,4); if (!ids.Add(Convert.ToBase64String(id))) throw Invalid();
            // The offset must point into the payload and leave room for the 3-byte record prefix.
            long offset=((long)raw[0]<<24)|((long)raw[1]<<16)|((long)raw[2]<<8)|raw[3]; if (offset<payload || offset+3>data.Length) throw Invalid();
            // Each record starts with a decoded tag of 1, followed by a big-endian length and text
            // ending in zero.
            int start=(int)offset; if (Decode(data,start,1)[0]!=1) throw Invalid();
            byte[] lengthBytes=Decode(data,start+1,2); int length=(lengthBytes[0]<<8)|lengthBytes[1];
            if(length<1 || start+3L+length>data.Length) throw Invalid(); byte[] text=Decode(data,start+3,length); if(text[length-1]!=0) throw Invalid();
            // The logical stream stores the id, the length and the text in table order, never the
            // file offsets, so the same content at different offsets hashes the same.
            ranges.Add(new KeyValuePair<int,int>(start,start+3+length)); logical.Write(id,0,id.Length); logical.Write(lengthBytes,0,2); logical.Write(text,0,length);
        }
        // Sorted by start, each record must begin where the previous one ended. Records at 52..60
        // and 60..end pass, while any gap or overlap throws.
        int expected=payload; foreach(var range in ranges.OrderBy(r=>r.Key)) { if(range.Key!=expected) throw Invalid(); expected=range.Value; }
        if(expected!=data.Length) throw Invalid(); return Hash(logical.ToArray()); }
    }
    public static bool Accepts(string path,byte[] bytes) {
        // A table is accepted if its digest matches that path's column in either profile.
        int index=Index(path); if(index<0) return false; try{ string digest=Signature(bytes); return Digests.Any(profile=>profile[index]==digest);}catch(IOException){return false;}
    }
    public static string MatchFactoryProfile(Func<string,byte[]> read) {
        if(read==null) throw new ArgumentNullException("read"); var signatures=new string[Paths.Length];
        try {
            // A null from read fails inside Signature as IOException, so the method returns null.
            for(int i=0;i<Paths.Length;i++) signatures[i]=Signature(read(Paths[i]));
            for(int profile=0;profile<Versions.Length;profile++) if(signatures.SequenceEqual(Digests[profile])) {
                bool markersMatch=true;
                for(int language=0;language<Languages.Length;language++) {
                    // For profile "9.0" and language EN, this reads Language\EN_V9.0.VER, which
                    // must be exactly 2 bytes with the listed digest.
                    byte[] marker=read(@"Language\"+Languages[language]+"_V"+Versions[profile]+".VER");
                    if(marker==null || marker.Length!=2 || Hash(marker)!=MarkerDigests[profile][language]){markersMatch=false;break;}
                }
                if(markersMatch) return Versions[profile];
            }
        } catch(IOException) { return null; }
        return null;
    }
}
