/*
 * Holds the per-session single-instance mutex and runs the start checks in order. Prepare returns
 * null to proceed or a message to refuse. It enables the job object, refuses on an installed
 * service, handles an earlier run's restore marker, refuses while any engine runs, restores
 * settings, then cleans leftover peer files.
 */
using System;
using System.Threading;

namespace QuareVik
{
    // 시작 점검과 단일 실행 잠금.
    internal static class Startup
    {
        // 프로세스가 끝날 때 닫아야 하는 잠금은 모듈 밖으로 노출하지 않는다.
        private static Mutex mutex;

        public static bool AcquireSingleInstance()
        {
            // Local\ 이름이라 같은 로그인 세션 안에서만 한 번 실행되고, 다른 로그인 세션의 실행은 막지 않는다.
            bool createdNew;
            // Owned for the whole process through the static field. A second instance disposes its
            // handle and gets false.
            mutex = new Mutex(true, "Local\\QuareVikLauncher_v02", out createdNew);
            if (!createdNew) { mutex.Dispose(); mutex = null; }
            return createdNew;
        }

        public static string Prepare()
        {
            // 먼저 보호 기능(작업 개체)을 켠 뒤에 나머지를 한다.
            if (!KillOnCloseJob.EnterSelf())
                return "보호 기능(작업 개체)을 켤 수 없어 프로그램을 시작하지 않습니다.\n상담원에게 알려 주세요.";
            if (Proc.InstalledServicePresent())
                return "이 PC에 RustDesk가 설치(서비스 등록)되어 있어 프로그램을 실행하지 않습니다.\n무인접속 경로가 남을 수 있으므로 상담원에게 알려 주세요.";

            // 이전 실행이 RustDesk 설정을 고쳐 둔 채 정리 전에 끝난 경우를 잡는다.
            // 표식을 확인하지 못한 상태는 "없음" 으로 이어 가지 않고 시작을 중단하며,
            // 표식·설정 원본·백업은 건드리지 않는다.
            string marker;
            RdConfig.MState ms = RdConfig.MarkerState(out marker);
            // An unreadable marker stops start-up before any kill, restore or cleanup.
            if (ms == RdConfig.MState.Unknown)
            {
                SessionLog.Write("시작 차단: " + marker + " (설정 원본·백업·표식 보존, 복구·새 설정 쓰기 안 함)");
                return "이전 실행의 RustDesk 설정 복구 표식을 확인하지 못해 시작하지 않습니다."
                     + "\n(" + marker + ")\n설정 원본·백업·표식은 그대로 두었습니다. 상담원에게 알려 주세요.";
            }
            if (ms == RdConfig.MState.Present)
            {
                Owned.KillLeftovers(RdConfig.LeftoverPids());
                // 남은 프로세스가 끝나도록 잠깐 기다렸다가 되돌린다.
                Thread.Sleep(500);
            }
            // Counted after leftovers are ended, so only engines still running block the restore.
            if (Proc.CountAnyEngine() > 0)
                return "이미 실행 중인 RustDesk가 있습니다.\n기존 RustDesk를 직접 종료한 뒤 다시 실행해 주세요.\n(이 프로그램은 기존 RustDesk를 종료하지 않습니다.)";
            if (ms == RdConfig.MState.Present)
            {
                string err = RdConfig.Restore();
                if (err != null)
                    return "이전 실행의 RustDesk 설정을 되돌리지 못해 시작하지 않습니다.\n(" + err + ")\n백업 파일은 그대로 두었습니다. 상담원에게 알려 주세요.";
            }

            // 이전 실행이 남긴 인증 피어 파일을 정리한다. 엔진이 하나도 없을 때만 지운다.
            PeerAuth.CloseAndCleanup("시작", delegate { return Proc.CountAnyEngine() == 0; });
            return null;
        }
    }
}
