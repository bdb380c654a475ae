/*
 * What the main window shows of this PC and what Start and the reset job decide on. Each probe has
 * its own try and a fallback, since a probe that has no answer (no WMI, a missing registry value)
 * must not hide the others.
 */
using System;
using System.Globalization;
using System.IO;
using System.Management;
using System.Windows.Forms;
using Microsoft.Win32;

class PcInfo
{
    public string ProductName = "확인할 수 없음", DisplayVersion = "", Build = "", EditionId = "", Lang = "";
    public bool X64, Uefi, Win11, Activated, OnBattery;
    public string ActText = "확인할 수 없음", BitText = "확인할 수 없음";
    public long CFree, CSize;

    public static PcInfo Read()
    {
        PcInfo p = new PcInfo();
        try
        {
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                p.ProductName = (string)k.GetValue("ProductName");
                p.DisplayVersion = (string)(k.GetValue("DisplayVersion") ?? k.GetValue("ReleaseId") ?? "");
                p.Build = (string)k.GetValue("CurrentBuild") + "." + k.GetValue("UBR", 0);
                p.EditionId = (string)k.GetValue("EditionID") ?? "";
                // Windows 11 still names itself Windows 10 in ProductName; its builds start at 22000.
                p.Win11 = int.Parse((string)k.GetValue("CurrentBuild")) >= 22000;
                if (p.Win11) p.ProductName = p.ProductName.Replace("Windows 10", "Windows 11");
            }
        }
        catch { }
        try { p.Lang = CultureInfo.InstalledUICulture.Name; } catch { }
        try { p.X64 = Environment.Is64BitOperatingSystem; } catch { }
        try
        {
            // 1 BIOS, 2 UEFI
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control"))
                p.Uefi = Convert.ToInt32(k.GetValue("PEFirmwareType", 0)) == 2;
        }
        catch { }
        try
        {
            p.ActText = "정품 인증 안 됨";
            using (ManagementObjectSearcher s = new ManagementObjectSearcher(
                "SELECT LicenseStatus FROM SoftwareLicensingProduct WHERE ApplicationID='55c92734-d682-4d71-983e-d6ec3f16059f' AND PartialProductKey IS NOT NULL"))
                foreach (ManagementObject m in s.Get())
                    if (Convert.ToInt32(m["LicenseStatus"]) == 1) p.Activated = true;
            if (p.Activated) p.ActText = "정품 인증됨";
        }
        catch { p.ActText = "확인할 수 없음"; }
        try
        {
            DriveInfo c = new DriveInfo("C");
            p.CFree = c.AvailableFreeSpace;
            p.CSize = c.TotalSize;
        }
        catch { }
        try
        {
            // 0 보호 꺼짐, 1 보호 켜짐, 2 알 수 없음
            using (ManagementObjectSearcher s = new ManagementObjectSearcher(@"root\CIMV2\Security\MicrosoftVolumeEncryption",
                "SELECT ProtectionStatus FROM Win32_EncryptableVolume WHERE DriveLetter='C:'"))
                foreach (ManagementObject m in s.Get())
                    p.BitText = new[] { "꺼짐", "켜짐", "잠김 또는 알 수 없음" }[Convert.ToInt32(m["ProtectionStatus"])];
        }
        catch { }
        try { p.OnBattery = SystemInformation.PowerStatus.PowerLineStatus == PowerLineStatus.Offline; } catch { }
        return p;
    }
}

/// <summary>
/// The editions and languages that the main window offers, as {id, name} pairs. Edition ids are the
/// registry's EditionID values, which are also the Edition field of an image's entries; language
/// codes are those of the download catalog.
/// </summary>
static class Editions
{
    public static readonly string[][] List =
    {
        new[] { "Core", "Home" },
        new[] { "CoreSingleLanguage", "Home 단일 언어" },
        new[] { "Professional", "Pro" },
        new[] { "Education", "Education" },
        new[] { "ProfessionalWorkstation", "Pro for Workstations" },
        new[] { "ProfessionalEducation", "Pro Education" },
        new[] { "Enterprise", "Enterprise" },
    };

    public static readonly string[][] Langs =
    {
        new[] { "ko-kr", "한국어" },
        new[] { "en-us", "영어(미국)" },
        new[] { "en-gb", "영어(영국)" },
        new[] { "ja-jp", "일본어" },
        new[] { "zh-cn", "중국어(간체)" },
        new[] { "zh-tw", "중국어(번체)" },
        new[] { "de-de", "독일어" },
        new[] { "fr-fr", "프랑스어" },
        new[] { "es-es", "스페인어" },
        new[] { "vi-vn", "베트남어" },
    };

    public static string Show(string id)
    {
        foreach (string[] e in List)
            if (e[0].Equals(id, StringComparison.OrdinalIgnoreCase)) return "Windows " + e[1];
        return id;
    }
}
