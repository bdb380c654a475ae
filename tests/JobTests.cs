using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

public class JobTests
{
    // An image here is the dism stand-in's text: one Edition|Name line an image ('+' lines are not images).
    const string Esd = "WindowsPE|Microsoft Windows PE (amd64)\nWindowsPE|Microsoft Windows Setup (amd64)\nCore|Windows 11 Home\nProfessional|Windows 11 Pro\n";
    readonly List<string> said = new List<string>();
    readonly int[] steps = new int[6];

    Job NewJob(string edition, bool download, string image = "")
    {
        return new Job
        {
            Pc = PcInfo.Read(), Download = download, DlWin11 = true, LocalImage = image, Edition = edition, Lang = "ko-kr",
            User = "민수", Password = "a<b", KeepName = false, Drivers = true, Wifi = true, Update = false, LicKey = "", Hw = "",
            Step = (i, s) => steps[i] = s, Status = s => said.Add(s), Progress = v => { }, NeedNet = on => { }, Ask = (q, t) => false,
        };
    }

    static string Catalog(Here h, string esd)
    {
        string web = h.Serve("www");
        string sha = string.Concat(SHA1.Create().ComputeHash(File.ReadAllBytes(h.Write("www/win11.esd", esd))).Select(b => b.ToString("x2")));
        h.Write("products.xml", "<MCT><Catalogs><Catalog><PublishedMedia><Files>" +
            "<File><FileName>x_ja-jp.esd</FileName><LanguageCode>ja-jp</LanguageCode><Edition>Professional</Edition><Architecture>x64</Architecture><Size>1</Size><Sha1>0</Sha1><FilePath>" + web + "no.esd</FilePath></File>" +
            "<File><FileName>x_ko-kr.esd</FileName><LanguageCode>ko-kr</LanguageCode><Edition>Professional</Edition><Architecture>x64</Architecture><Size>" + esd.Length + "</Size><Sha1>" + sha + "</Sha1><FilePath>" + web + "win11.esd</FilePath></File>" +
            "</Files></PublishedMedia></Catalog></Catalogs></MCT>");
        Process.Start("gcab", "-c -n www/products.cab products.xml").WaitForExit();
        File.Delete("products.xml");
        h.Write("www/connecttest.txt", "ok");
        Util.ConnectTest = web + "connecttest.txt";
        Job.Win11Catalog = web + "products.cab";
        return web;
    }

    [Fact]
    public void DownloadRunPreparesEverythingAndASecondRunReuses()
    {
        using (Here h = new Here())
        {
            Catalog(h, Esd);
            h.Write("driverstore/oem1.inf", "[Version]");
            h.Write("wlan/Home.xml", "<WLANProfile/>");
            h.Write(@"C:\Windows\Boot\DVD\PCAT\boot.sdi", "sdi");
            Job job = NewJob("Professional", true);
            job.Run();
            Assert.Equal(new[] { 2, 2, 2, 2, 2, 2 }, steps);
            Assert.Equal(@"W:\", job.Work);
            string w = Path.Combine(job.Work, "CyreDex");
            Assert.Equal(Esd, h.Read(@"W:\/sources/install.esd"));
            Assert.Contains(@"+file Windows\System32\cyredex_install.cmd", h.Read(@"W:\/sources/boot.wim"));
            Assert.StartsWith("WindowsPE|", h.Read(@"W:\/sources/boot.wim"));
            Assert.True(File.Exists(@"W:\/boot/boot.sdi"));
            Assert.True(File.Exists(Path.Combine(w, "drivers", "oem1.inf")));
            Assert.True(File.Exists(Path.Combine(w, "wifi", "Wi-Fi-Home.xml")));
            Assert.True(File.Exists(Path.Combine(w, "CyreDex.exe")) && File.Exists(Path.Combine(w, "cleanup.ps1")));
            Assert.Equal("key=\r\nhw=\r\nupdate=0\r\n", h.Read(Path.Combine(w, "cyredex.ini")));
            Assert.Equal("set IMG=sources\\install.esd\r\nset IDX=4\r\n", h.Read(@"W:\/cyredex_ws.cmd"));
            string un = h.Read(@"W:\/unattend.xml");
            foreach (string s in new[] { "<Name>민수</Name>", "<Value>a&lt;b</Value>", "<ComputerName>*</ComputerName>", "<UILanguage>ko-KR</UILanguage>", @"C:\CyreDex\CyreDex.exe /post" })
                Assert.Contains(s, un);
            string id = h.Read(Path.Combine(w, "boot.id"));
            string bcd = h.Read("bcd.json");
            Assert.Contains(@"ramdisk=[W:]\\sources\\boot.wim,{ramdiskoptions}", bcd);
            Assert.Contains(@"\\windows\\system32\\boot\\winload.exe", bcd);
            Assert.Contains("\"bootsequence\": [\"" + id + "\"]", bcd);

            said.Clear();
            job = NewJob("Core", true);
            job.Run();
            Assert.Contains("이전에 만든 임시 설치 공간(W:\\)을 다시 씁니다.", said);
            Assert.Contains("받아 둔 이미지를 다시 씁니다.", said);
            Assert.Single(File.ReadAllLines("stubs.log").Where(l => l.StartsWith("dism /English /Export-Image")));
            Assert.Contains("set IDX=3", h.Read(@"W:\/cyredex_ws.cmd"));
            Assert.DoesNotContain(id, h.Read("bcd.json"));
            id = h.Read(Path.Combine(w, "boot.id"));
            Assert.Contains(id, h.Read("bcd.json"));
            job.UndoBoot();
            Assert.DoesNotContain(id, h.Read("bcd.json"));
            Assert.False(File.Exists(Path.Combine(w, "boot.id")));
        }
    }

    [Fact]
    public void CancelDuringDownloadThenRemoveWorkspace()
    {
        using (Here h = new Here())
        {
            Catalog(h, Esd + "+" + new string('x', 400000) + "\n");
            Job job = NewJob("Professional", true);
            job.Status = s => { if (s.StartsWith("이미지 받는 중")) job.Cancel = true; };
            Assert.Throws<OperationCanceledException>(() => job.Run());
            Assert.Equal(new[] { 2, 2, 2, 3, 0, 0 }, steps);
            Assert.True(Directory.Exists(job.Work));
            job.RemoveWorkspace();
            Assert.Null(job.Work);
            Assert.False(Directory.Exists(@"W:\"));
            Assert.Contains("\"size\": 256000", h.Read("diskpart.json"));
            Assert.DoesNotContain("CYREDEX", h.Read("diskpart.json"));
        }
    }

    [Fact]
    public void LocalImageAsksForBitLockerStopsOnMissingEditionAndUsesTheRecoveryImage()
    {
        using (Here h = new Here())
        {
            string wim = h.Write("my.wim", "Core|Windows 10 Home\nProfessional|Windows 10 Pro\n");
            h.Write("recovery/Winre.wim", "WindowsPE|Microsoft Windows Recovery Environment (amd64)\n");
            h.Write(@"C:\Windows\Boot\DVD\PCAT\boot.sdi", "sdi");
            h.Write("bitlocker.txt", "on");
            Job job = NewJob("Education", false, wim);
            Assert.Throws<Exception>(() => job.Run());
            Assert.Equal(3, steps[0]);
            Assert.StartsWith("BitLocker 가 켜져 있어 멈췄습니다.", said.Last());

            job = NewJob("Education", false, wim);
            job.Ask = (q, t) => true;
            Assert.Throws<Exception>(() => job.Run());
            Assert.Equal("suspended", h.Read("bitlocker.txt").Trim());
            Assert.Equal(new[] { 2, 2, 2, 2, 3, 0 }, steps);
            Assert.StartsWith("고른 이미지에 Windows Education 에디션이 없습니다.", said.Last());

            NewJob("Professional", false, wim).Run();
            Assert.Equal(2, steps[5]);
            Assert.Equal(h.Read(wim), h.Read(@"W:\/sources/install.wim"));
            Assert.StartsWith("WindowsPE|Microsoft Windows Recovery", h.Read(@"W:\/sources/boot.wim"));
            Assert.True(File.Exists("recovery/Winre.wim"));
            Assert.Equal("set IMG=sources\\install.wim\r\nset IDX=2\r\n", h.Read(@"W:\/cyredex_ws.cmd"));

            // An ISO (a ZIP for the PowerShell stand-in) is mounted, its sources copied and dismounted.
            h.Write("iso/sources/install.esd", "Core|Windows 11 Home\nProfessional|Windows 11 Pro\n");
            h.Write("iso/sources/boot.wim", "WindowsPE|Microsoft Windows PE (amd64)\n");
            Process.Start("python3", "-m zipfile -c win.iso iso/sources").WaitForExit();
            NewJob("Professional", false, Path.GetFullPath("win.iso")).Run();
            Assert.Equal(h.Read("iso/sources/boot.wim"), h.Read(@"W:\/sources/iso_boot.wim"));
            Assert.Equal("set IMG=sources\\install.esd\r\nset IDX=2\r\n", h.Read(@"W:\/cyredex_ws.cmd"));
            Assert.False(Directory.Exists(@"E:\"));
        }
    }
}
