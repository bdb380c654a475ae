using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

public class PostFormTests
{
    [Fact]
    public void OfflineStartAddsWifiWaitsThenFinishesOnline()
    {
        using (Here h = new Here())
        {
            h.Write(@"C:\CyreDex\cyredex.ini", "key=LEOF-ABCD-EFGH\r\nhw=HW1\r\nupdate=1\r\n");
            h.Write(@"C:\CyreDex\cleanup.ps1", "\"cleanup\"");
            h.Write(@"C:\CyreDex\wifi/Wi-Fi-Home.xml", "<WLANProfile/>");
            h.Write(@"C:\CyreDex\drivers/net/net.inf", "[Version]");
            const string runOnce = @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce";
            Registry.LocalMachine.CreateSubKey(runOnce).Close();
            License.Server = h.Serve("", true);
            // Nothing answers the connect test until the Wi-Fi button is up.
            Util.ConnectTest = "http://127.0.0.1:" + Here.FreePort() + "/connecttest.txt";
            Log.Files.Clear();

            PostForm f = null;
            Thread ui = new Thread(() => { f = new PostForm(); Application.Run(f); });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Button wifi = null;
            Assert.True(SpinWait.SpinUntil(() => f != null && (wifi = Here.Get<Button>(f, "bWifi")).Visible, 30000));
            Assert.True(File.Exists("wlan/Home.xml"));
            Util.ConnectTest = h.Serve("www") + "connecttest.txt";
            h.Write("www/connecttest.txt", "ok");
            Assert.True(SpinWait.SpinUntil(() => !Here.Get<bool>(f, "busy"), 60000));
            Thread.Sleep(500);

            Assert.True(Here.Get<Button>(f, "bClose").Enabled);
            Assert.False(wifi.Visible);
            Assert.Equal(new[] { 2, 3, 3, 2 }, Here.Get<StepList>(f, "steps").State);
            Assert.True(File.Exists("driverstore/oem1.inf"));
            Assert.False(File.Exists(@"C:\CyreDex\cyredex.ini") || File.Exists(@"C:\CyreDex\cleanup.ps1") || Directory.Exists(@"C:\CyreDex\drivers"));
            string lic = h.Read("licserver.log");
            Assert.Contains("done\t\t\tLEOF-ABCD-EFGH", lic);
            Assert.Contains("step\tnet\t", lic);
            string log = h.Read(@"C:\CyreDex\logs\post_log.txt");
            Assert.Contains("라이선스 완료 기록: 등록되지 않은 키입니다.", log);
            Assert.Contains(log.Split('\n')[0].Trim(), Here.Get<TextBox>(f, "tLog").Text);
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(runOnce))
                Assert.Equal("cmd /c del /f /q \"C:\\CyreDex\\CyreDex.exe\"", k.GetValue("CyreDexClean"));
            Registry.LocalMachine.DeleteSubKeyTree(runOnce);
            f.Invoke(new Action(f.Close));
            ui.Join(5000);
            License.Server = "";
        }
    }
}
