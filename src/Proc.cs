/*
 * Lists running processes with a Toolhelp32 snapshot (image name and parent ID) and answers the
 * start and session checks about engines. Owned narrows that to this program's engine file name:
 * its processes with their start times, killing them and waiting until none is left, and killing
 * an earlier run's leftovers only while PID and start time both still match.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;

namespace QuareVik
{
    // 프로세스 목록(이미지 이름·부모 ID)으로 엔진 상태를 본다.
    internal static class Proc
    {
        private const uint TH32CS_SNAPPROCESS = 2;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct PROCESSENTRY32W
        {
            public uint dwSize, cntUsage, th32ProcessID;
            public IntPtr th32DefaultHeapID;
            public uint th32ModuleID, cntThreads, th32ParentProcessID;
            public int pcPriClassBase;
            public uint dwFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szExeFile;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint pid);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool Process32FirstW(IntPtr snap, ref PROCESSENTRY32W e);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool Process32NextW(IntPtr snap, ref PROCESSENTRY32W e);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr h);

        internal struct Item { public int Pid, Parent; public string Name; }

        // 목록을 얻지 못하면 예외 — "엔진 없음" 으로 뭉개지 않는다.
        internal static List<Item> Snapshot()
        {
            IntPtr snap = CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS, 0);
            if (snap == IntPtr.Zero || snap == new IntPtr(-1)) throw new InvalidOperationException("프로세스 목록을 읽지 못했습니다.");
            var list = new List<Item>();
            try
            {
                var e = new PROCESSENTRY32W();
                e.dwSize = (uint)Marshal.SizeOf(typeof(PROCESSENTRY32W));
                for (bool ok = Process32FirstW(snap, ref e); ok; ok = Process32NextW(snap, ref e))
                    list.Add(new Item { Pid = (int)e.th32ProcessID, Parent = (int)e.th32ParentProcessID, Name = e.szExeFile ?? "" });
            }
            finally { CloseHandle(snap); }
            return list;
        }

        public static bool InstalledServicePresent()
        {
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\RustDesk"))
                return k != null;
        }

        // 우리 것이든 아니든 RustDesk 로 시작하는 모든 프로세스.
        public static int CountAnyEngine()
        {
            int n = 0;
            foreach (Item i in Snapshot())
                if (i.Name.StartsWith("rustdesk", StringComparison.OrdinalIgnoreCase)) n++;
            return n;
        }

        // 엔진이 자기 자식으로 띄운 연결 창(--cm). 이 프로그램이 띄운 --get-id 조회는 부모가 엔진이 아니다.
        public static bool ConnectionManagerRunning()
        {
            var owned = new HashSet<int>();
            List<Item> all = Snapshot();
            foreach (Item i in all) if (Owned.IsOurs(i.Name)) owned.Add(i.Pid);
            foreach (Item i in all) if (owned.Contains(i.Pid) && owned.Contains(i.Parent)) return true;
            return false;
        }
    }

    // 이 프로그램의 엔진 = 이미지 이름이 내장 엔진 파일 이름과 같은 프로세스.
    internal static class Owned
    {
        internal static bool IsOurs(string name) { return string.Equals(name, Engine.FileName, StringComparison.OrdinalIgnoreCase); }

        private static List<int> Pids()
        {
            var l = new List<int>();
            foreach (Proc.Item i in Proc.Snapshot()) if (IsOurs(i.Name)) l.Add(i.Pid);
            return l;
        }

        // (PID, 시작 시각). 그 사이 끝난 프로세스는 빠진다.
        public static List<KeyValuePair<int, long>> AliveWithStart()
        {
            var l = new List<KeyValuePair<int, long>>();
            foreach (int pid in Pids())
                try { using (Process p = Process.GetProcessById(pid)) l.Add(new KeyValuePair<int, long>(pid, p.StartTime.ToFileTimeUtc())); }
                catch (Exception) { }
            return l;
        }

        // 모두 끝내고 목록에서 사라질 때까지(약 5초) 기다린다. 남은 것이 없을 때만 참.
        public static bool KillAndConfirm()
        {
            try
            {
                foreach (int pid in Pids())
                    try { using (Process p = Process.GetProcessById(pid)) p.Kill(); } catch (Exception) { }
                for (int i = 0; i < 50; i++)
                {
                    if (Pids().Count == 0) return true;
                    Thread.Sleep(100);
                }
                return false;
            }
            catch (Exception) { return false; }
        }

        // 기록한 시작 시각이 같은 프로세스만 끝낸다 — 다시 쓰인 PID 는 건드리지 않는다.
        // 같음은 1초 안: 시작 시각을 부팅 시각에서 셈하는 런타임(Mono)은 프로세스마다 끝자리가 조금 다르다.
        public static void KillLeftovers(List<KeyValuePair<int, long>> pids)
        {
            foreach (var kv in pids)
                try
                {
                    using (Process p = Process.GetProcessById(kv.Key))
                        if (Math.Abs(p.StartTime.ToFileTimeUtc() - kv.Value) < TimeSpan.TicksPerSecond) p.Kill();
                }
                catch (Exception) { }
        }
    }
}
