using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine;

namespace GameOrient
{
    // Legger et bilde på utklippstavlen, som PNG til systemets eget verktøy for det: PowerShell på
    // Windows, wl-copy eller xclip på Linux. Der verktøyet mangler, eller ikke tar imot bildet,
    // er svaret false og utklippstavlen som før.
    internal static class ClipboardImage
    {
        public static bool Put(Texture2D picture)
        {
            if (picture == null) return false;
            byte[] png = picture.EncodeToPNG();
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return Run("powershell", "-NoProfile -NonInteractive -Sta -Command \"Add-Type -AssemblyName System.Windows.Forms, System.Drawing; "
                    + "$m = New-Object System.IO.MemoryStream; [Console]::OpenStandardInput().CopyTo($m); "
                    + "[System.Windows.Forms.Clipboard]::SetImage([System.Drawing.Image]::FromStream($m))\"", png);
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) return false;
            return Environment.GetEnvironmentVariable("WAYLAND_DISPLAY") is string wayland && wayland != "" && Run("wl-copy", "--type image/png", png)
                || Environment.GetEnvironmentVariable("DISPLAY") is string x11 && x11 != "" && Run("xclip", "-selection clipboard -t image/png -i", png);
        }

        // Starter verktøyet med bildet på standard inn; true når det gikk bra innen tre sekunder.
        static bool Run(string tool, string arguments, byte[] png)
        {
            try
            {
                using (var p = Process.Start(new ProcessStartInfo(tool, arguments)
                       { UseShellExecute = false, RedirectStandardInput = true, CreateNoWindow = true }))
                {
                    p.StandardInput.BaseStream.Write(png, 0, png.Length);
                    p.StandardInput.Close();
                    if (p.WaitForExit(3000)) return p.ExitCode == 0;
                    p.Kill();
                    return false;
                }
            }
            catch (Exception e) when (e is Win32Exception || e is IOException || e is InvalidOperationException)
            {
                return false;
            }
        }
    }
}
