/*
 * Lowers process memory by forcing a full compacting collection and trimming the working set. This
 * runs once after a postponable idle delay, and also every ten minutes. Both timers use
 * ApplicationIdle priority, so ticks wait until the dispatcher is idle.
 */
using System.Runtime;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Threading;

namespace Vitral.Services;

// Contenção da memória do painel: um trim agendado quando o processo fica
// ocioso e outro periódico.
public static class Memoria
{
    [DllImport("psapi.dll", EntryPoint = "EmptyWorkingSet")]
    private static extern bool EmptyWorkingSet(nint h);

    /// <summary>
    /// Both timers are bound to the dispatcher of the thread that first touches this class.
    /// </summary>
    private static readonly DispatcherTimer _ocioso = new(DispatcherPriority.ApplicationIdle)
        { Interval = TimeSpan.FromSeconds(6) };
    private static readonly DispatcherTimer _periodico = new(DispatcherPriority.ApplicationIdle)
        { Interval = TimeSpan.FromMinutes(10) };

    public static void Start()
    {
        // Stops itself first, so each Agendar call leads to at most one trim.
        _ocioso.Tick += (_, _) => { _ocioso.Stop(); Trim(); };
        _periodico.Tick += (_, _) => Trim();
        _periodico.Start();
        Agendar(TimeSpan.FromSeconds(8));
    }

    // Reagenda o trim ocioso.
    public static void Agendar(TimeSpan? em = null)
    {
        // Restarting resets the countdown; calls every 3 s with the default 6 s delay defer the
        // trim until the calls stop.
        _ocioso.Stop();
        _ocioso.Interval = em ?? TimeSpan.FromSeconds(6);
        _ocioso.Start();
    }

    // GC completo com compactação do LOH + EmptyWorkingSet.
    public static void Trim()
    {
        try
        {
            // CompactOnce applies to the next blocking full collection and then resets itself.
            GCSettings.LargeObjectHeapCompactionMode =
                GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: true);
            GC.WaitForPendingFinalizers();
            using var proc = Process.GetCurrentProcess();
            // Windows removes the process's pages from RAM, and they fault back in when touched;
            // the result is ignored.
            EmptyWorkingSet(proc.Handle);
        }
        catch { }
    }
}
