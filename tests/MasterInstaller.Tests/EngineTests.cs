/*
 * Runs Engine's check, self-check, install and restore against temporary FactoryDisk folders and
 * the Payload folder under Engine.Storage. Each call goes either straight to Engine or through the
 * program's own entry point with command-line arguments. Each disk lives in a using block so it is
 * disposed after its test. The test that damages a payload file writes the kept bytes back in a
 * finally block.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

// The stand-in disks change ResourceCompatibility's shared digest rows, and one test changes the payload.
[assembly: CollectionBehavior(DisableTestParallelization=true)]
namespace MasterInstaller.Tests
{
    public class EngineTests{
        /// <summary>
        /// Folder the build's files are copied from; its relative paths match FactoryDisk.Paths, so
        /// copying them over a disk yields an installed build.
        /// </summary>
        static readonly string Payload=Path.Combine(Engine.Storage,"Payload");
        /// <summary>
        /// Calls the assembly's entry point by reflection, passing the whole string array as its
        /// one parameter, and returns its exit code, so tests see the same result as the command
        /// line.
        /// </summary>
        static int Main(params string[] args){return (int)typeof(Engine).Assembly.EntryPoint.Invoke(null,new object[]{args});}
        /// <summary>
        /// No-op callback handed to Install and Restore where their progress lines are not checked.
        /// </summary>
        static void Nothing(string line){}

        [Fact]
        public void CheckNamesTheFactoryVersionOrTheInstalledBuild(){
            using(var disk=new FactoryDisk()){
                string report=Path.Combine(disk.Root,"report.txt");
                Assert.Equal(0,Main("--check",disk.Root,report));
                Assert.Contains("DISPLAY 9.1: установка возможна",File.ReadAllText(report));Assert.DoesNotContain("установлена",File.ReadAllText(report));
                // Overwrites every factory table with its payload copy, so the disk should no
                // longer match a factory version but should be recognised as the installed build.
                foreach(string path in FactoryDisk.Paths)disk.Put(path,File.ReadAllBytes(Path.Combine(Payload,path)));
                string text=Engine.Check(disk.Root,false);
                Assert.Contains("не распознана",text);Assert.Contains("Сборка v22.11.4 уже установлена",text);
                // A root that does not exist must raise IOException instead of producing a report.
                Assert.Throws<IOException>(()=>Engine.Check(disk.Root+"-missing",false));
            }
        }

        [Fact]
        public void CommandLineReturnsOneForOtherFormsAndADamagedBuild(){
            string report=Path.GetTempFileName(),file=Path.Combine(Payload,@"Resource\file.bin");byte[] kept=File.ReadAllBytes(file);
            try{
                Assert.Equal(0,Main("--self-check",report));Assert.Contains("Все контрольные суммы совпадают",File.ReadAllText(report));
                // A switch with the wrong number of arguments, or a missing disk root, makes the
                // program exit with 1.
                Assert.Equal(1,Main("--check",report));Assert.Equal(1,Main("--self-check",report,"x"));Assert.Equal(1,Main("--check",report+"-missing",report));
                // A one-byte file.bin no longer matches its recorded checksum, so the self-check
                // exits with 1.
                File.WriteAllBytes(file,new byte[]{1});Assert.Equal(1,Main("--self-check",report));
            }finally{File.WriteAllBytes(file,kept);File.Delete(report);}
        }

        [Fact]
        public void InstallBacksUpTheFactoryTablesThenWritesTheBuild(){
            using(var disk=new FactoryDisk("9.0")){
                var factory=FactoryDisk.Paths.Select(disk.Read).ToArray();
                string message=Engine.Install(disk.Root,false,disk.Backups,Nothing,-1).Message;
                Assert.Contains("DISPLAY 9.0",message);Assert.Contains("Сборка v22.11.4 уже установлена",Engine.Check(disk.Root,false));
                // Exactly one backup.xml must exist under Backups, and the result message must
                // name its path.
                string backup=Directory.GetFiles(disk.Backups,"backup.xml",SearchOption.AllDirectories).Single();Assert.Contains(backup,message);
                // The manifest lists its file elements in FactoryDisk.Paths order, and the copies
                // beside it must hold the bytes read before the install.
                Assert.Equal(FactoryDisk.Paths,XDocument.Load(backup).Root.Elements("file").Select(e=>(string)e.Attribute("path")));
                Assert.Equal(factory,FactoryDisk.Paths.Select(p=>File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(backup),p))));
            }
            using(var disk=new FactoryDisk()){
                // A single table that is not a factory one must stop the install before anything
                // is written, so the snapshot stays equal.
                disk.Put(@"Language\EN_OSSTR.BIN",FactoryDisk.Table("not factory"));var before=disk.Snapshot();
                Assert.Throws<IOException>(()=>Engine.Install(disk.Root,false,disk.Backups,Nothing,-1));
                Assert.Equal(before,disk.Snapshot());
            }
        }

        [Fact]
        public void RestoreBringsBackOnlyAnIntactFactoryBackup(){
            using(var disk=new FactoryDisk()){
                Engine.Install(disk.Root,false,disk.Backups,Nothing,-1);string factory=Directory.GetFiles(disk.Backups,"backup.xml",SearchOption.AllDirectories).Single();
                string message=Engine.Restore(disk.Root,factory,false,disk.Backups,Nothing,-1).Message;
                // After the restore the disk again matches the 9.1 factory profile.
                Assert.Equal("9.1",ResourceCompatibility.MatchFactoryProfile(disk.Read));
                // The backup of the state before the restore holds the build's blank tables, which are no factory ones.
                string build=Directory.GetFiles(disk.Backups,"backup.xml",SearchOption.AllDirectories).Single(f=>f!=factory);Assert.Contains(build,message);var before=disk.Snapshot();
                // Restoring a backup of the build is refused, because its tables are not factory
                // ones.
                Assert.Throws<IOException>(()=>Engine.Restore(disk.Root,build,false,disk.Backups,Nothing,-1));
                // Flipping the last bit of a backed-up table must make the restore reject the
                // whole backup; neither refused restore may change the disk.
                string table=Path.Combine(Path.GetDirectoryName(factory),@"Resource\page.bin");byte[] bytes=File.ReadAllBytes(table);bytes[bytes.Length-1]^=1;File.WriteAllBytes(table,bytes);
                Assert.Throws<IOException>(()=>Engine.Restore(disk.Root,factory,false,disk.Backups,Nothing,-1));
                Assert.Equal(before,disk.Snapshot());
            }
        }
    }
}
