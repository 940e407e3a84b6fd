/*
 * Drives InstallerWindow through its controls, finding buttons by their captions. It checks
 * refreshing the disk list and the prompt shown when no disk is chosen. It also checks that while
 * a check runs, installing, refreshing and closing are all held back until the check finishes.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace MasterInstaller.Tests
{
    public class WindowTests{
        [Fact]
        public void WindowListsDisksAndRunsOneCheckAtATime(){
            using(var disk=new FactoryDisk())using(var window=new InstallerWindow()){
                window.Show();var list=window.Controls.OfType<ComboBox>().Single();var status=window.Controls.OfType<TextBox>().Single();
                Func<string,Button> button=text=>window.Controls.OfType<Button>().Single(b=>b.Text==text);
                // Builds the expected list with the same filter: ready removable drives, leaving
                // out any drive that throws while queried.
                var drives=DriveInfo.GetDrives().Where(d=>{try{return d.IsReady&&d.DriveType==DriveType.Removable;}catch{return false;}}).Select(d=>d.RootDirectory.FullName);
                list.Items.Add("stale");button("Обновить").PerformClick();Assert.Equal(drives,list.Items.Cast<string>());
                list.Items.Clear();button("Проверить").PerformClick();Assert.Equal("Выберите диск Master.",status.Text);
                list.Items.Add(disk.Root);list.SelectedIndex=0;button("Проверить").PerformClick();
                // While the check runs the install button is disabled, and Close leaves the window
                // shown.
                Assert.False(button("Установить сборку").Enabled);window.Close();Assert.True(window.Visible);
                // Refresh is ignored during the check too, so the hand-added root stays the only
                // item.
                button("Обновить").PerformClick();Assert.Equal(new[]{disk.Root},list.Items.Cast<string>());
                // Pumps window messages for up to 30 seconds until the check button is enabled
                // again, which marks the end of the check.
                for(var end=DateTime.Now.AddSeconds(30);!button("Проверить").Enabled&&DateTime.Now<end;)Application.DoEvents();
                Assert.Contains("DISPLAY 9.1: установка возможна",status.Text);
            }
        }
    }
}
