/*
 * Stand-in for Microsoft Defender's command-line scanner (MpCmdRun.exe), which Defender.Scan runs
 * as: -Scan -ScanType 3 -File <path> -DisableRemediation. It scans the file or folder for real,
 * reporting each file that holds the EICAR anti-virus test string, in the "Threat : / file :" form
 * Defender.Parse reads. Exit code 0: nothing found, 2: threats found, 1: the scan failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

static class MpCmdRun
{
    const string Eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";

    static int Main(string[] args)
    {
        int i = Array.IndexOf(args, "-File");
        if (Array.IndexOf(args, "-Scan") < 0 || i < 0 || i + 1 >= args.Length) { Console.WriteLine("Usage: MpCmdRun -Scan -ScanType 3 -File <path>"); return 1; }
        string path = args[i + 1].TrimEnd('\\', '/');
        if (path.Length == 0) path = args[i + 1];
        if (!File.Exists(path) && !Directory.Exists(path)) { Console.WriteLine("Scan failed: the path was not found."); return 1; }
        Console.WriteLine("Scan starting...");
        List<string> found = new List<string>();
        IEnumerable<string> files = File.Exists(path) ? new[] { path } : Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories);
        byte[] sig = Encoding.ASCII.GetBytes(Eicar);
        foreach (string f in files)
        {
            try { if (Contains(File.ReadAllBytes(f), sig)) found.Add(f); } catch { }
        }
        Console.WriteLine("Scan finished.");
        if (found.Count == 0) { Console.WriteLine("Scanning " + path + " found no threats."); return 0; }
        Console.WriteLine("Scanning " + path + " found " + found.Count + " threats.");
        Console.WriteLine("Threat               : Virus:DOS/EICAR_Test_File");
        foreach (string f in found) Console.WriteLine("    file                 : " + f);
        return 2;
    }

    static bool Contains(byte[] data, byte[] sig)
    {
        for (int i = 0; i + sig.Length <= data.Length; i++)
        {
            int j = 0;
            while (j < sig.Length && data[i + j] == sig[j]) j++;
            if (j == sig.Length) return true;
        }
        return false;
    }
}
