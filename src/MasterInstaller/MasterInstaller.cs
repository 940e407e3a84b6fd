using System;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace MasterInstaller
{
    sealed class InstallerWindow:Form{
        readonly ComboBox disk=new ComboBox(){Left=26,Top=202,Width=130,DropDownStyle=ComboBoxStyle.DropDownList};
        readonly TextBox status=new TextBox(){Left=26,Top=298,Width=665,Height=140,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical};
        readonly Button check,install,restore;
        bool busy;
        /// <summary>
        /// Closing is cancelled while a run is in progress, so the window cannot be closed during a
        /// device write.
        /// </summary>
        public InstallerWindow(){Text="Talbeto Master v22.11.4 — полная установка TEST";ClientSize=new Size(720,465);MinimumSize=MaximumSize=Size;StartPosition=FormStartPosition.CenterScreen;Font=new Font("Segoe UI",10F);Controls.Add(new Label(){Text="v22.11.4 · полная установка",Left=24,Top=20,Width=650,Height=38,Font=new Font("Segoe UI",18F,FontStyle.Bold)});Controls.Add(new Label(){Text="Первая установка: DISPLAY 9.0 / 9.1 · TPMS 5.48 / 5.52 / 5.60\r\nНовый интерфейс v22.11.4 и стартовый логотип Talbeto\r\nВсе изменения последней версии, включая Pajero Sport",Left=26,Top=70,Width=665,Height=65});Controls.Add(new Label(){Text="Подключите Master по USB. Закройте TP200 и другие программы.\r\nВыберите диск прибора, проверьте и установите сборку.",Left=26,Top=138,Width=665,Height=55});Controls.Add(disk);var refresh=new Button(){Text="Обновить",Left=166,Top=201,Width=115,Height=32};refresh.Click+=delegate{RefreshDisks();};Controls.Add(refresh);check=Button("Проверить",26,246,delegate{Run("check",null);});install=Button("Установить сборку",215,246,delegate{Run("install",null);});restore=Button("Восстановить…",449,246,ChooseRestore);Controls.Add(status);status.Text="Перед установкой создаётся проверенная резервная копия на компьютере.\r\nПосле записи безопасно извлеките диск и перезапустите прибор.";FormClosing+=delegate(object s,FormClosingEventArgs e){if(busy)e.Cancel=true;};RefreshDisks();}
        /// <summary>
        /// The button at left 215 gets width 220 for its longer caption.
        /// </summary>
        Button Button(string title,int left,int top,Action action){Button b=new Button(){Text=title,Left=left,Top=top,Width=(left==215)?220:175,Height=38};b.Click+=delegate{action();};Controls.Add(b);return b;}
        /// <summary>
        /// IsReady or DriveType can throw for a drive, so that drive is skipped. Only ready
        /// removable drives are listed. The list is left unchanged while busy.
        /// </summary>
        void RefreshDisks(){if(busy)return;disk.Items.Clear();foreach(var d in System.IO.DriveInfo.GetDrives()){try{if(d.IsReady&&d.DriveType==System.IO.DriveType.Removable)disk.Items.Add(d.RootDirectory.FullName);}catch{}}if(disk.Items.Count>0)disk.SelectedIndex=0;}
        void ChooseRestore(){if(busy)return;using(OpenFileDialog file=new OpenFileDialog{Title="Выберите backup.xml",Filter="Резервная копия|backup.xml",InitialDirectory=System.IO.Path.Combine(Engine.Storage,"Backups")}){if(file.ShowDialog()==DialogResult.OK)Run("restore",file.FileName);}}
        /// <summary>
        /// The drive root is read here on the UI thread, because the worker must not touch
        /// controls. The busy flag and disabled controls block a second run until
        /// RunWorkerCompleted resets them. e.Error is checked first because reading e.Result after
        /// a failure throws.
        /// </summary>
        void Run(string action,string backup){if(busy)return;if(disk.SelectedItem==null){status.Text="Выберите диск Master.";return;}string root=disk.SelectedItem.ToString();busy=true;check.Enabled=install.Enabled=restore.Enabled=disk.Enabled=false;var worker=new System.ComponentModel.BackgroundWorker();worker.WorkerReportsProgress=true;worker.DoWork+=delegate(object s,System.ComponentModel.DoWorkEventArgs e){Action<string> progress=text=>worker.ReportProgress(0,text);if(action=="check")e.Result=Engine.Check(root,false);else{OperationResult r=action=="install"?Engine.Install(root,false,System.IO.Path.Combine(Engine.Storage,"Backups"),progress,-1):Engine.Restore(root,backup,false,System.IO.Path.Combine(Engine.Storage,"Backups"),progress,-1);e.Result=r.Message;}};worker.ProgressChanged+=delegate(object s,System.ComponentModel.ProgressChangedEventArgs e){status.Text=(string)e.UserState;};worker.RunWorkerCompleted+=delegate(object s,System.ComponentModel.RunWorkerCompletedEventArgs e){busy=false;check.Enabled=install.Enabled=restore.Enabled=disk.Enabled=true;status.Text=e.Error==null?(string)e.Result:e.Error.Message;};worker.RunWorkerAsync();}
    }
    static class Program{
        /// <summary>
        /// Windows Forms and OpenFileDialog need a single-threaded apartment.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            // With arguments the error goes to stderr, otherwise to a message box; both paths
            // return exit code 1.
            try{
                if(args.Length==2&&args[0]=="--self-check"){File.WriteAllText(args[1],Engine.SelfCheck(),Encoding.UTF8);return 0;}
                if(args.Length==3&&args[0]=="--check"){File.WriteAllText(args[2],Engine.Check(args[1],false),Encoding.UTF8);return 0;}
                // Any argument form other than the two switches above is rejected.
                if(args.Length!=0)throw new IOException("Недопустимые параметры программы.");
                Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);Application.Run(new InstallerWindow());return 0;
            }catch(Exception ex){if(args.Length>0)Console.Error.WriteLine(ex.Message);else MessageBox.Show(ex.Message,"Talbeto Master",MessageBoxButtons.OK,MessageBoxIcon.Error);return 1;}
        }
    }
}
