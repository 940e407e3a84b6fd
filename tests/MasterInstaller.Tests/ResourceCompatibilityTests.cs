/*
 * Tests ResourceCompatibility against tables built by FactoryDisk.Table. Signature must throw
 * IOException on any structural damage, Accepts must bind a factory table to its own file slot,
 * and MatchFactoryProfile must name a version only when every marker file of that version matches.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace MasterInstaller.Tests
{
    public class ResourceCompatibilityTests{
        /// <summary>
        /// Builds a valid table from the texts and applies one change to it, so each bad case
        /// carries exactly one fault.
        /// </summary>
        static byte[] Changed(Action<byte[]> change,params string[] texts){byte[] data=FactoryDisk.Table(texts);change(data);return data;}

        [Fact]
        public void SignatureRejectsAMalformedTable(){
            // With two one-letter texts the second index entry is at 42 (its offset at 48) and the records at 52 and 57; with one, the text is at 45.
            // An overlap fails the same check as the gap between records.
            byte[] gap=FactoryDisk.Table("a","b").Take(57).Concat(new byte[]{0}).Concat(FactoryDisk.Table("a","b").Skip(57)).ToArray();FactoryDisk.Encode(gap,48,0,0,0,58);
            // The cases, in order: a flipped first byte, byte 19 set to 5, a rewritten second
            // index entry, the gap, one extra trailing byte, and three bytes written over the text
            // at 45.
            foreach(byte[] data in new[]{Changed(d=>d[0]^=1,"ab"),Changed(d=>d[19]=5,"ab"),Changed(d=>FactoryDisk.Encode(d,42,0,0,0,0,0,1),"a","b"),gap,FactoryDisk.Table("ab").Concat(new byte[]{0}).ToArray(),Changed(d=>FactoryDisk.Encode(d,45,97,98,99),"ab")})
                Assert.Throws<IOException>(()=>ResourceCompatibility.Signature(data));
        }

        [Fact]
        public void AcceptsAFactoryTableOnlyInItsOwnSlot(){
            using(var disk=new FactoryDisk()){
                byte[] table=disk.Read(@"Language\CN_OSSTR.BIN");
                // The slot name matches regardless of letter case and slash direction.
                Assert.True(ResourceCompatibility.Accepts("language/cn_osstr.bin",table));
                // The same bytes are rejected under another file name or another extension, and a
                // copy cut to 40 bytes is rejected too.
                Assert.False(ResourceCompatibility.Accepts(@"Language\CN_SYSTR.BIN",table));Assert.False(ResourceCompatibility.Accepts(@"Language\CN_OSSTR.TXT",table));Assert.False(ResourceCompatibility.Accepts(@"Language\CN_OSSTR.BIN",table.Take(40).ToArray()));
            }
        }

        [Fact]
        public void MatchFactoryProfileNeedsEveryMarkerOfTheVersion(){
            using(var disk=new FactoryDisk("9.0")){
                Assert.Equal("9.0",ResourceCompatibility.MatchFactoryProfile(disk.Read));
                // A marker with other bytes and a deleted marker both give null, not a partial
                // match.
                disk.Put(@"Language\RU_V9.0.VER",new byte[]{10,13});Assert.Null(ResourceCompatibility.MatchFactoryProfile(disk.Read));
                File.Delete(Path.Combine(disk.Root,@"Language\RU_V9.0.VER"));Assert.Null(ResourceCompatibility.MatchFactoryProfile(disk.Read));
            }
        }
    }
}
