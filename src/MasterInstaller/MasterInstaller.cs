/*
 * Installs a bundled file set onto a removable device disk, checks the disk and restores earlier
 * backups, either from a fixed-size window or from two command-line modes. The window runs each
 * action on a BackgroundWorker, which sends progress text back to the status box, and Engine does
 * the work. Install and restore follow one order: read and hash-check a file list, check the disk,
 * copy the disk's current files at those paths into a new backup and verify it, then write each
 * file and read it back. Every failed check throws an IOException, and its message is what the
 * user sees.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;

namespace MasterInstaller
{
    sealed class InstallerWindow:Form{
        readonly ComboBox disk=new ComboBox(){Left=26,Top=202,Width=130,DropDownStyle=ComboBoxStyle.DropDownList};
        readonly TextBox status=new TextBox(){Left=26,Top=298,Width=665,Height=140,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical};
        readonly Button check,install,restore;
        /// <summary>
        /// True while a worker runs. Run, RefreshDisks and ChooseRestore return at once while it is
        /// set, and closing the form is cancelled until RunWorkerCompleted clears it.
        /// </summary>
        bool busy;
        public InstallerWindow(){Text="Talbeto Master v22.11.4 — полная установка TEST";ClientSize=new Size(720,465);MinimumSize=MaximumSize=Size;StartPosition=FormStartPosition.CenterScreen;Font=new Font("Segoe UI",10F);Controls.Add(new Label(){Text="v22.11.4 · полная установка",Left=24,Top=20,Width=650,Height=38,Font=new Font("Segoe UI",18F,FontStyle.Bold)});Controls.Add(new Label(){Text="Первая установка: DISPLAY 9.0 / 9.1 · TPMS 5.48 / 5.52 / 5.60\r\nНовый интерфейс v22.11.4 и стартовый логотип Talbeto\r\nВсе изменения последней версии, включая Pajero Sport",Left=26,Top=70,Width=665,Height=65});Controls.Add(new Label(){Text="Подключите Master по USB. Закройте TP200 и другие программы.\r\nВыберите диск прибора, проверьте и установите сборку.",Left=26,Top=138,Width=665,Height=55});Controls.Add(disk);var refresh=new Button(){Text="Обновить",Left=166,Top=201,Width=115,Height=32};refresh.Click+=delegate{RefreshDisks();};Controls.Add(refresh);check=Button("Проверить",26,246,delegate{Run("check",null);});install=Button("Установить сборку",215,246,delegate{Run("install",null);});restore=Button("Восстановить…",449,246,ChooseRestore);Controls.Add(status);status.Text="Перед установкой создаётся проверенная резервная копия на компьютере.\r\nПосле записи безопасно извлеките диск и перезапустите прибор.";FormClosing+=delegate(object s,FormClosingEventArgs e){if(busy)e.Cancel=true;};RefreshDisks();}
        /// <summary>
        /// Returns the button so the constructor can keep it and Run can disable it. The button at
        /// left 215 (install) is 220 wide; the others are 175.
        /// </summary>
        Button Button(string title,int left,int top,Action action){Button b=new Button(){Text=title,Left=left,Top=top,Width=(left==215)?220:175,Height=38};b.Click+=delegate{action();};Controls.Add(b);return b;}
        /// <summary>
        /// Lists only drives that are ready and removable. A drive whose properties throw is
        /// skipped by the empty catch. If none are found, nothing is selected and Run asks the user
        /// to choose a disk.
        /// </summary>
        void RefreshDisks(){if(busy)return;disk.Items.Clear();foreach(var d in DriveInfo.GetDrives()){try{if(d.IsReady&&d.DriveType==DriveType.Removable)disk.Items.Add(d.RootDirectory.FullName);}catch{}}if(disk.Items.Count>0)disk.SelectedIndex=0;}
        /// <summary>
        /// Opens in the Backups folder that Install and Restore write to, so the user picks a
        /// backup.xml made by an earlier run.
        /// </summary>
        void ChooseRestore(){if(busy)return;using(OpenFileDialog file=new OpenFileDialog{Title="Выберите backup.xml",Filter="Резервная копия|backup.xml",InitialDirectory=Path.Combine(Engine.Storage,"Backups")}){if(file.ShowDialog()==DialogResult.OK)Run("restore",file.FileName);}}
        /// <summary>
        /// Reads the drive root on the UI thread before the worker starts. DoWork sends progress
        /// through ReportProgress, so ProgressChanged updates the status box on the UI thread.
        /// Check returns its report string, while install and restore return the OperationResult
        /// message. On completion the controls are enabled again, and either that text or the
        /// exception's message is shown.
        /// </summary>
        void Run(string action,string backup){if(busy)return;if(disk.SelectedItem==null){status.Text="Выберите диск Master.";return;}string root=disk.SelectedItem.ToString();busy=true;check.Enabled=install.Enabled=restore.Enabled=disk.Enabled=false;var worker=new System.ComponentModel.BackgroundWorker();worker.WorkerReportsProgress=true;worker.DoWork+=delegate(object s,System.ComponentModel.DoWorkEventArgs e){Action<string> progress=text=>worker.ReportProgress(0,text);if(action=="check")e.Result=Engine.Check(root,false);else{OperationResult r=action=="install"?Engine.Install(root,false,Path.Combine(Engine.Storage,"Backups"),progress,-1):Engine.Restore(root,backup,false,Path.Combine(Engine.Storage,"Backups"),progress,-1);e.Result=r.Message;}};worker.ProgressChanged+=delegate(object s,System.ComponentModel.ProgressChangedEventArgs e){status.Text=(string)e.UserState;};worker.RunWorkerCompleted+=delegate(object s,System.ComponentModel.RunWorkerCompletedEventArgs e){busy=false;check.Enabled=install.Enabled=restore.Enabled=disk.Enabled=true;status.Text=e.Error==null?(string)e.Result:e.Error.Message;};worker.RunWorkerAsync();}
    }
    static class Program{
        [STAThread]
        static int Main(string[] args)
        {
            try{
                // Exactly two arguments with this switch write the build's self-check report to
                // the given file; three arguments write a disk check for the given root.
                if(args.Length==2&&args[0]=="--self-check"){File.WriteAllText(args[1],Engine.SelfCheck(),Encoding.UTF8);return 0;}
                if(args.Length==3&&args[0]=="--check"){File.WriteAllText(args[2],Engine.Check(args[1],false),Encoding.UTF8);return 0;}
                // Any other non-empty argument list ends up in the catch, which prints the message
                // to stderr and returns 1. With no arguments, errors are shown in a message box
                // instead.
                if(args.Length!=0)throw new IOException("Недопустимые параметры программы.");
                Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);Application.Run(new InstallerWindow());return 0;
            }catch(Exception ex){if(args.Length>0)Console.Error.WriteLine(ex.Message);else MessageBox.Show(ex.Message,"Talbeto Master",MessageBoxButtons.OK,MessageBoxIcon.Error);return 1;}
        }
    }
    /// <summary>
    /// What the window shows when an install or a restore has ended.
    /// </summary>
    sealed class OperationResult{public readonly string Message;public OperationResult(string message){Message=message;}}
    /// <summary>
    /// Every caller passes false for the bool parameters and -1 for the int ones; no other
    /// values are handled. Paths in build.xml and backup.xml are the device's, with backslashes.
    /// </summary>
    static class Engine{
        /// <summary>
        /// The program's own folder. The Payload build list and the Backups folder are both
        /// resolved under it.
        /// </summary>
        public static readonly string Storage=AppDomain.CurrentDomain.BaseDirectory;
        static string Build{get{return Path.Combine(Storage,"Payload","build.xml");}}
        /// <summary>
        /// A file that is not on the disk reads as null, as MatchFactoryProfile expects.
        /// </summary>
        static Func<string,byte[]> Reader(string root){return path=>{string file=Path.Combine(root,path);return File.Exists(file)?File.ReadAllBytes(file):null;};}
        /// <summary>
        /// Reads build.xml or backup.xml and each listed file from beside it, in list order; a
        /// missing file or a SHA-256 that differs throws, so nothing is written from a damaged list.
        /// </summary>
        static List<KeyValuePair<string,byte[]>> ReadList(string xml){
            // Checked first, so a missing list gives a clear message instead of failing inside
            // XDocument.Load.
            if(!File.Exists(xml))throw new IOException("Не найден список файлов "+xml+".");
            // Listed paths are resolved against the list's own folder, so a backup folder reads
            // back its own copies.
            var files=new List<KeyValuePair<string,byte[]>>();var read=Reader(Path.GetDirectoryName(xml));
            // Only file elements directly under the root are read, whatever the root is named.
            // Each one needs path and sha256 attributes, and the first bad file stops the whole
            // read.
            foreach(var e in XDocument.Load(xml).Root.Elements("file")){string path=(string)e.Attribute("path");byte[] bytes=read(path);if(bytes==null)throw new IOException("Не найден файл "+path+" из списка "+xml+".");if(ResourceCompatibility.Hash(bytes)!=(string)e.Attribute("sha256"))throw new IOException("Контрольная сумма файла "+path+" не совпадает со списком "+xml+".");files.Add(new KeyValuePair<string,byte[]>(path,bytes));}
            return files;
        }
        /// <summary>
        /// Copies the disk's present files at these paths (a path with no file is left out) into a new
        /// folder named by the time to the millisecond, lists them in backup.xml and reads the copy back.
        /// </summary>
        static string Backup(string root,IEnumerable<string> paths,string backups,Action<string> progress){
            // The millisecond part of the folder name keeps two backups taken moments apart, such
            // as an install followed by a restore, in separate folders.
            progress("Создание резервной копии на компьютере…");string folder=Path.Combine(backups,DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss-fff")),xml=Path.Combine(folder,"backup.xml");var list=new XElement("files");var read=Reader(root);
            // Each copy keeps its device-relative path under the backup folder, and its hash is
            // recorded so ReadList can check it later.
            foreach(string path in paths){byte[] bytes=read(path);if(bytes==null)continue;string copy=Path.Combine(folder,path);Directory.CreateDirectory(Path.GetDirectoryName(copy));File.WriteAllBytes(copy,bytes);list.Add(new XElement("file",new XAttribute("path",path),new XAttribute("sha256",ResourceCompatibility.Hash(bytes))));}
            // The folder is created here too, so that list.Save works even when no path had a
            // file. Reading the list back checks every copy before the caller writes anything to
            // the disk.
            Directory.CreateDirectory(folder);list.Save(xml);progress("Проверка резервной копии…");ReadList(xml);return xml;
        }
        /// <summary>
        /// Files are written in list order, and each is read back and compared by hash. A mismatch
        /// throws at that file, and the files written before it stay on the disk.
        /// </summary>
        static void Write(string root,List<KeyValuePair<string,byte[]>> files,Action<string> progress){foreach(var f in files){progress("Запись "+f.Key+"…");string file=Path.Combine(root,f.Key);Directory.CreateDirectory(Path.GetDirectoryName(file));File.WriteAllBytes(file,f.Value);if(ResourceCompatibility.Hash(File.ReadAllBytes(file))!=ResourceCompatibility.Hash(f.Value))throw new IOException("Файл "+f.Key+" записан на прибор с ошибкой: контрольная сумма не совпадает.");}}
        /// <summary>
        /// ReadList throws on the first bad hash, so the closing line is only reached when every
        /// file matched.
        /// </summary>
        public static string SelfCheck(){var text=new StringBuilder("Сборка v22.11.4\r\n");foreach(var f in ReadList(Build))text.Append(f.Key+"  "+ResourceCompatibility.Hash(f.Value)+"\r\n");return text.Append("Все контрольные суммы совпадают.").ToString();}
        public static string Check(string root,bool flag){
            if(!Directory.Exists(root))throw new IOException("Папка диска прибора не найдена: "+root);
            // Unlike Install, an unrecognised firmware only changes the report; it does not throw.
            var read=Reader(root);string version=ResourceCompatibility.MatchFactoryProfile(read);var text=new StringBuilder("Диск: "+root+"\r\n");
            text.Append(version!=null?"Заводская прошивка DISPLAY "+version+": установка возможна.":"Заводская прошивка DISPLAY 9.0 / 9.1 не распознана: установка невозможна.");
            // Compares bytes exactly. A build file missing from the disk means the build is not
            // reported as installed, while an empty build list counts as installed.
            if(ReadList(Build).All(f=>{byte[] bytes=read(f.Key);return bytes!=null&&bytes.SequenceEqual(f.Value);}))text.Append("\r\nСборка v22.11.4 уже установлена.");
            return text.ToString();
        }
        public static OperationResult Install(string root,bool flag,string backups,Action<string> progress,int number){
            progress("Проверка сборки…");var build=ReadList(Build);
            // The firmware is checked before any backup or write, so a refusal leaves the disk as
            // it was.
            progress("Проверка заводской прошивки…");string version=ResourceCompatibility.MatchFactoryProfile(Reader(root));if(version==null)throw new IOException("Заводская прошивка DISPLAY 9.0 / 9.1 не распознана. На прибор ничего не записано.");
            // Only the paths the build will overwrite are backed up, and the backup is verified
            // before Write starts.
            string backup=Backup(root,build.Select(f=>f.Key),backups,progress);Write(root,build,progress);
            return new OperationResult("Сборка v22.11.4 установлена поверх DISPLAY "+version+".\r\nРезервная копия: "+backup+"\r\nБезопасно извлеките диск и перезапустите прибор.");
        }
        public static OperationResult Restore(string root,string backupXml,bool flag,string backups,Action<string> progress,int number){
            progress("Проверка резервной копии…");var files=ReadList(backupXml);
            // Only paths that IsTablePath flags are checked with Accepts; all other files pass.
            // The check runs before the backup, so a rejected copy writes nothing.
            foreach(var f in files)if(ResourceCompatibility.IsTablePath(f.Key)&&!ResourceCompatibility.Accepts(f.Key,f.Value))throw new IOException("Файл "+f.Key+" в резервной копии не является заводской таблицей прибора. На прибор ничего не записано.");
            // The disk's current state at the same paths is backed up first, so a restore can
            // itself be undone from the new backup.xml.
            string before=Backup(root,files.Select(f=>f.Key),backups,progress);Write(root,files,progress);
            return new OperationResult("Восстановлено файлов: "+files.Count+" из "+backupXml+".\r\nКопия состояния до восстановления: "+before+"\r\nБезопасно извлеките диск и перезапустите прибор.");
        }
    }
}
