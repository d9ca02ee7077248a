/*
 * Sends screen frames one at a time and picks one of three quality levels from measured delivery
 * times. For each frame the caller calls Begin with a rising sequence number and awaits its task,
 * which Acknowledge completes for that same number. The caller then reports timing to Completed,
 * which clears the pending frame so the next Begin succeeds.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace DalsaRio.Desktop
{
    internal sealed class AdaptiveVideo
    {
        private readonly object gate=new object();private int level=1;private int bad,good,last;private TaskCompletionSource<bool> pending;
        /// <summary>
        /// Level 0 gives the largest packets and the shortest interval, level 2 the smallest and
        /// longest; the start is level 1.
        /// </summary>
        internal int PacketBudget{get{return Volatile.Read(ref level)==0?16384:Volatile.Read(ref level)==1?8192:4096;}}
        internal int IntervalMilliseconds{get{return Volatile.Read(ref level)==0?50:Volatile.Read(ref level)==1?75:150;}}
        internal bool ReducedColors{get{return Volatile.Read(ref level)==2;}}
        internal string Description{get{return ReducedColors?"Linea lenta · testo nitido · colori ridotti":"Video adattivo · testo nitido";}}
        internal Task<bool> Begin(int sequence){lock(gate){if(pending!=null||sequence<=last)throw new InvalidDataException("Sequenza video non valida.");last=sequence;pending=new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);return pending.Task;}}
        internal void Acknowledge(int sequence){lock(gate){if(sequence<=0||sequence>last)throw new InvalidDataException("Conferma video non valida.");if(sequence==last){var current=pending;if(current==null)return;current.TrySetResult(true);}}}
        internal void Completed(double milliseconds,int bytes){lock(gate)pending=null;
            // Two slow frames in a row make quality one level lower, down to level 2. Twelve fast
            // frames that each used at least half the budget (4096 bytes at level 1) raise it one
            // level, up to level 0. Any other frame resets both counts.
            if(milliseconds>300){good=0;if(++bad>=2){Volatile.Write(ref level,Math.Min(2,level+1));bad=0;}}
            else if(milliseconds<140&&bytes>=PacketBudget/2){bad=0;if(++good>=12){Volatile.Write(ref level,Math.Max(0,level-1));good=0;}}
            else{good=0;bad=0;}
        }
    }
}
