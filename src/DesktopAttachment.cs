/*
 * Moves the calling thread onto whichever desktop currently receives input, and later puts it back
 * on the desktop it started on. TryAttachInput opens the input desktop and records the thread's
 * first desktop in original. It then switches the thread and keeps the new handle in attached.
 * Dispose switches back and closes attached, so it must run on the thread that attached. The
 * static helpers only read desktop names and never move the thread.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace DalsaRio.Desktop {
    internal sealed class DesktopAttachment:IDisposable{
        internal const uint InputAccess=0xA3U;
        internal const uint MaximumAllowed=0x0200_0000U;
        [DllImport("user32.dll",SetLastError=true)]
        static extern bool SetThreadDesktop(IntPtr desktop);
        [DllImport("user32.dll",SetLastError=true)]static extern IntPtr OpenInputDesktop(
            uint flags,
            bool inherit,
            uint access
        );
        [DllImport("user32.dll")]
        static extern IntPtr GetThreadDesktop(
            uint thread
        );
        [DllImport(
            "kernel32.dll"
        )]
        static extern uint
            GetCurrentThreadId();
        [DllImport(
            "user32.dll",
            CharSet=CharSet.Unicode,
            SetLastError=true
        )]
        static extern bool GetUserObjectInformation(
            IntPtr handle,int index,
            StringBuilder data,uint length,
            out uint needed
        );
        [DllImport("user32.dll")]
        static extern bool CloseDesktop(
            IntPtr desktop
        );
        /// <summary>
        /// original is set once, by the first call that opens the input desktop, so repeated
        /// attaches still restore the starting desktop; attached is the one handle this object
        /// owns.
        /// </summary>
        public string LastOperation {get;private set;}=""; readonly uint access;IntPtr original,attached;
        public DesktopAttachment(uint access=DesktopAttachment.InputAccess){this.access=access;}
        public int LastError{get;private set;}
        /// <summary>
        /// On false, LastOperation names the failing call and LastError holds its Win32 code. If
        /// beforeDesktopChange throws, the opened handle is closed and the exception propagates.
        /// </summary>
        public bool TryAttachInput(Action beforeDesktopChange=null){
            LastOperation="OpenInputDesktop";
            IntPtr desktop=OpenInputDesktop(0,false,access);
            if(desktop==IntPtr.Zero){
                LastError=Marshal.GetLastWin32Error();
                return false;
            }
            IntPtr currentDesktop=GetThreadDesktop(
                GetCurrentThreadId()
            );
            if(original==IntPtr.Zero)
                original=currentDesktop;
            string previous=Name(
                currentDesktop
            );
            string target=Name(desktop);
            // An empty name never matches, so a failed name lookup always leads to a full switch.
            bool sameName=previous.Length>0&&previous==target;
            // The thread already sits on this object's own handle, so the fresh handle is closed
            // rather than kept as a duplicate.
            if(
                sameName&&
                attached!=IntPtr.Zero&&
                currentDesktop==attached
            ){
                CloseDesktop(desktop);
                LastError=0;
                return true;
            }
            if(!sameName){
                try{
                    if(beforeDesktopChange!=null)
                        beforeDesktopChange();
                }catch{
                    CloseDesktop(desktop);throw;
                }
            }
            LastOperation="SetThreadDesktop";
            if(!SetThreadDesktop(desktop)){
                LastError=Marshal.GetLastWin32Error();
                CloseDesktop(desktop);
                return false;
            }
            // The old handle is closed only after the switch succeeds, because the thread may sit
            // on it until then.
            IntPtr previousDesktop=attached;
            attached=desktop;
            if(previousDesktop!=IntPtr.Zero)
                CloseDesktop(previousDesktop);
            // Logs only real desktop changes, keeping at most 64 letters, digits or underscores of
            // the name.
            if(!sameName)
                ConnectionDiagnostics.Write(
                    "desktop.worker.attached."+
                    new string(
                        target.Where(c=>
                            char.IsLetterOrDigit(
                                c
                            )||
                            c=='_'
                        ).Take(64).ToArray()
                    ),
                    null
                );
            LastError=0;
            return true;
        }

        internal static bool
            InputDesktopIsDefault()
        {
            var desktop=OpenInputDesktop(
                0,false,
                1U
            );
            // If the input desktop can't be opened, the result is true.
            if(desktop==IntPtr.Zero)
                return true;
            try{
                return Name(desktop)
                    .Equals(
                        "Default",
                        System.StringComparison
                            .OrdinalIgnoreCase
                    );
            }finally{
                CloseDesktop(desktop);
            }
        }

        internal static string
            InputDesktopName(out int error)
        {
            var desktop=OpenInputDesktop(
                0,false,
                1U
            );
            if(desktop==IntPtr.Zero){
                error=Marshal
                    .GetLastWin32Error();
                return "";
            }
            try{
                var name=Name(desktop);
                // An empty name signals failure, so its error comes from the name lookup.
                error=name.Length==0
                    ? Marshal
                        .GetLastWin32Error()
                    : 0;
                return name;
            }finally{
                CloseDesktop(desktop);
            }
        }

        internal static string
            CurrentThreadDesktopName()
        {
            return Name(
                GetThreadDesktop(
                    GetCurrentThreadId()
                )
            );
        }
        /// <summary>
        /// The buffer holds 256 characters, which is 512 bytes, the unit the API counts in. A zero
        /// handle or a failed call gives "".
        /// </summary>
        static string Name(IntPtr desktop){var builder=new StringBuilder(256);if(desktop==IntPtr.Zero||!GetUserObjectInformation(desktop,2,builder,512,out uint needed))return"";return builder.ToString();}
        public void Dispose(){
        if(attached==IntPtr.Zero)
            return;
        // If the switch back fails, the method logs and returns with attached still held.
        if(
            original!=IntPtr.Zero&&
            !SetThreadDesktop(original)
        ){
            ConnectionDiagnostics
                .Write(
                    "laboratory.desktop.restore.failed",
                    new Win32Exception(
                        Marshal
                            .GetLastWin32Error()
                    )
                );
            return;
        }
        // Both fields are cleared, so a second Dispose does nothing and the next attach records a
        // fresh original.
        CloseDesktop(attached);attached=IntPtr.Zero;original=IntPtr.Zero;}}
}
