using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace MasterInstaller.Tests
{
    /// <summary>
    /// A stand-in factory disk in a temp folder: a well-formed table for each of ResourceCompatibility's
    /// paths and the CR LF markers of one version. The real factory tables can't be had, so while it lives
    /// its tables' signatures stand in that version's private Digests row; Dispose puts the old row back.
    /// </summary>
    sealed class FactoryDisk:IDisposable{
        static T Field<T>(string name){return (T)typeof(ResourceCompatibility).GetField(name,BindingFlags.NonPublic|BindingFlags.Static).GetValue(null);}
        public static readonly string[] Paths=Field<string[]>("Paths");
        public readonly string Root=Path.Combine(Path.GetTempPath(),Guid.NewGuid().ToString("N")),Backups;
        readonly string[] row,old;
        public FactoryDisk(string version="9.1"){
            Backups=Root+"-backups";row=Field<string[][]>("Digests")[Array.IndexOf(Field<string[]>("Versions"),version)];old=(string[])row.Clone();
            for(int i=0;i<Paths.Length;i++){byte[] table=Table(Paths[i],"v"+version);Put(Paths[i],table);row[i]=ResourceCompatibility.Signature(table);}
            foreach(string language in Field<string[]>("Languages"))Put(@"Language\"+language+"_V"+version+".VER",new byte[]{13,10});
        }
        public void Put(string path,byte[] bytes){string file=Path.Combine(Root,path);Directory.CreateDirectory(Path.GetDirectoryName(file));File.WriteAllBytes(file,bytes);}
        public byte[] Read(string path){string file=Path.Combine(Root,path);return File.Exists(file)?File.ReadAllBytes(file):null;}
        public string[] Snapshot(){return Directory.GetFiles(Root,"*",SearchOption.AllDirectories).OrderBy(f=>f).Select(f=>f+":"+Convert.ToBase64String(File.ReadAllBytes(f))).ToArray();}
        public void Dispose(){Array.Copy(old,row,old.Length);foreach(string folder in new[]{Root,Backups})if(Directory.Exists(folder))Directory.Delete(folder,true);}
        /// <summary>
        /// Writes plain at data[at] as one field keyed from its own start: the inverse of
        /// ResourceCompatibility.Decode, with the mask bytes 20..31 already in place.
        /// </summary>
        public static void Encode(byte[] data,int at,params byte[] plain){byte[] key=Field<byte[]>("Key");for(int i=0;i<plain.Length;i++){int masked=(plain[i]+(data[20+i%12]^data[31-i%12]))&255;data[at+i]=(byte)((((masked>>4)|(masked<<4))&255)^key[i%key.Length]^255);}}
        /// <summary>
        /// A well-formed table holding the texts in order under ids 1, 2, …; the payload starts at
        /// 32 + 10 × count, the first record's text 3 bytes later.
        /// </summary>
        public static byte[] Table(params string[] texts){
            var records=texts.Select(t=>Encoding.ASCII.GetBytes(t+"\0")).ToArray();int at=32+texts.Length*10;byte[] data=new byte[at+records.Sum(r=>3+r.Length)];
            Array.Copy(Field<byte[]>("Header"),data,16);data[18]=(byte)texts.Length;data[19]=6;for(int i=20;i<32;i++)data[i]=(byte)(i*37);
            for(int i=0;i<records.Length;i++){Encode(data,32+i*10,0,0,0,0,0,(byte)(i+1));Encode(data,38+i*10,0,0,(byte)(at>>8),(byte)at);Encode(data,at,1);Encode(data,at+1,0,(byte)records[i].Length);Encode(data,at+3,records[i]);at+=3+records[i].Length;}
            return data;
        }
    }
}
