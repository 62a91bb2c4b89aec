using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace SelriVo;

/// <summary>
/// Amostrador estatístico da thread principal.
///
/// A thread que roda o jogo é suspensa pelo próprio amostrador várias vezes: a cada vez lê o contexto
/// daquela thread (Rip e Rsp) e copia a pilha (RSP..RSP+2048), e então solta a thread. Nunca altera
/// o contexto da thread.
///
/// Funções: OpenThread/SuspendThread/GetThreadContext/ResumeThread/GetCurrentThreadId em kernel32;
/// mono_get_root_domain/mono_jit_info_table_find/mono_jit_info_get_method/
/// mono_method_full_name/mono_free em mono-2.0-bdwgc.
/// Tudo no caminho de amostra envolto em try/catch: se algo falha o amostrador se desliga e
/// devolve o motivo. O ResumeThread depois de cada amostra sempre roda.
/// </summary>
internal static class MainThreadSampler
{
    /// <summary>
    /// 20 samples 50 ms apart, so each Sample call blocks for about one second plus the time spent
    /// suspended.
    /// </summary>
    private const int Samples = 20;
    private const int SampleIntervalMs = 50;
    /// <summary>
    /// Stacks holds 20 × 2048 = 40960 bytes. Sample i starts at i * 2048.
    /// </summary>
    private const int StackBytes = 2048;
    private const int ChainDepth = 4;
    private const uint ThreadSuspendResume = 0x0002;
    private const uint ThreadGetContext = 0x0008;
    private const uint ThreadQueryInformation = 0x0040;
    /// <summary>
    /// Asks only for the control register group, which holds Rip and Rsp.
    /// </summary>
    private const uint ContextControl = 0x00100001;
    /// <summary>
    /// The size and offsets follow the AMD64 CONTEXT layout, which is why Init refuses anything
    /// that is not 64-bit.
    /// </summary>
    private const int ContextSize = 1232;
    private const int ContextFlagsOffset = 48; // AMD64: onde ContextFlags fica
    private const int RspOffset = 152;         // AMD64: onde Rsp fica
    private const int RipOffset = 248;         // AMD64: onde Rip fica
    private const string Mono = "mono-2.0-bdwgc";

    // Thread principal: aberta uma vez no Init.
    private static nint _thread = IntPtr.Zero;
    private static nint _contextRaw = IntPtr.Zero; // ponteiro original do buffer
    private static nint _context = IntPtr.Zero;    // ponteiro alinhado a 16 bytes dentro do buffer acima

    // Buffers reutilizados a cada amostra.
    private static readonly ulong[] Rips = new ulong[Samples];
    private static readonly byte[] Stacks = new byte[Samples * StackBytes];
    private static readonly bool[] Valid = new bool[Samples];
    /// <summary>
    /// Keyed by method pointer, so mono_method_full_name runs once per method across all Sample
    /// calls.
    /// </summary>
    private static readonly Dictionary<nint, string> Names = new Dictionary<nint, string>();
    private static nint _domain = IntPtr.Zero;
    private static string _disabled = null; // motivo de ter desligado (só quando algo falha)

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenThread(uint access, bool inherit, uint threadId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint SuspendThread(nint thread);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint ResumeThread(nint thread);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetThreadContext(nint thread, nint context);

    [DllImport(Mono)]
    private static extern nint mono_get_root_domain();

    [DllImport(Mono)]
    private static extern nint mono_jit_info_table_find(nint domain, nint address);

    [DllImport(Mono)]
    private static extern nint mono_jit_info_get_method(nint jitInfo);

    [DllImport(Mono)]
    private static extern nint mono_method_full_name(nint method, int signature);

    [DllImport(Mono)]
    private static extern void mono_free(nint p);

    /// <summary>
    /// Chamado uma vez, na thread principal: abre o handle da thread atual e reserva o buffer do contexto.
    /// Qualquer falha desliga o amostrador, nunca joga exceção.
    /// </summary>
    public static void Init()
    {
        try
        {
            if (IntPtr.Size != 8) { _disabled = "só em 64 bits"; return; }

            // Opens the calling thread, so Init must be called from the main thread.
            _thread = OpenThread(
                ThreadGetContext | ThreadSuspendResume | ThreadQueryInformation, false, GetCurrentThreadId());
            if (_thread == IntPtr.Zero) { _disabled = "OpenThread falhou"; return; }

            _contextRaw = Marshal.AllocHGlobal(ContextSize + 16);
            // (raw + 15) & ~15 rounds up to a multiple of 16. For example 0x1004 becomes 0x1010,
            // which uses at most 15 of the 16 spare bytes.
            _context = new IntPtr(((long)_contextRaw + 15) & ~15L);

            _domain = mono_get_root_domain();
        }
        catch (Exception e) { _disabled = e.GetType().Name; }
    }

    /// <summary>
    /// Bloqueia por ~SampleIntervalMs*20 ms (~1 s). Retorna a linha de diagnose.
    /// Nunca lança: qualquer falha desliga o amostrador e devolve o motivo.
    /// </summary>
    public static string Sample()
    {
        // Once a reason is set, every later call returns it without sampling.
        if (_disabled != null) return "amostrador desligado (" + _disabled + ")";
        try
        {
            for (int i = 0; i < Samples; i++)
            {
                // Must run on a thread other than the one Init opened. A thread that suspends
                // itself has nobody left to resume it.
                Valid[i] = Capture(i);
                Thread.Sleep(SampleIntervalMs);
            }
            return Summarize();
        }
        catch (Exception e) { _disabled = e.GetType().Name; return "amostrador falhou: " + e.Message; }
    }

    // Suspende, lê o contexto e copia a pilha, e solta a thread sempre (finally).
    private static bool Capture(int i)
    {
        // 0xFFFFFFFF means the suspend failed. The thread was not paused, so there is nothing to
        // resume.
        if (SuspendThread(_thread) == 0xFFFFFFFF) return false;
        bool ok = false;
        try
        {
            // ContextFlags must be written before the call to tell it which register groups to
            // fill.
            Marshal.WriteInt32(_context, ContextFlagsOffset, (int)ContextControl);
            if (GetThreadContext(_thread, _context))
            {
                Rips[i] = (ulong)Marshal.ReadInt64(_context, RipOffset);
                // The copy is taken while the thread is paused, so the stack can't change under
                // it. The walk happens later, after resume.
                Marshal.Copy(new IntPtr(Marshal.ReadInt64(_context, RspOffset)), Stacks, i * StackBytes, StackBytes);
                ok = true;
            }
        }
        finally { ResumeThread(_thread); }
        return ok;
    }

    // Conta cada sequência distinta das quatro primeiras funções C#, repetida ou não.
    private static string Summarize()
    {
        // Consolida amostras que são o mesmo pipeline: conta cada sequência distinta das quatro
        // primeiras funções gerenciadas.
        var tally = new Dictionary<string, int>();
        int n = 0;
        var frames = new List<string>(ChainDepth);
        for (int i = 0; i < Samples; i++)
        {
            // A failed capture leaves old data in Rips[i] and Stacks. Valid keeps that data out.
            if (!Valid[i]) continue;
            n++;
            frames.Clear();
            // Guarda o Rip: instrução que a thread estava executando.
            AddFrame(frames, Rips[i]);
            // Depois percorre a pilha de 8 em 8 bytes procurando endereços das funções que chamaram.
            for (int offset = 0; offset + 8 <= StackBytes && frames.Count < ChainDepth; offset += 8)
                AddFrame(frames, BitConverter.ToUInt64(Stacks, i * StackBytes + offset));
            string key = frames.Count > 0 ? string.Join(" ← ", frames) : "(fora de código C#: nativo do Unity/Mono)";
            tally.TryGetValue(key, out int c); tally[key] = c + 1;
        }
        if (n == 0) return "nenhuma amostra da thread principal";
        var list = new List<KeyValuePair<string, int>>(tally);
        // Sorted by count, highest first, and only the top three are printed, e.g. "12x A ← B | 6x
        // C".
        list.Sort((a, b) => b.Value.CompareTo(a.Value));
        var sb = new System.Text.StringBuilder($"thread principal ({n} amostras): ");
        for (int k = 0; k < list.Count && k < 3; k++)
        {
            if (k > 0) sb.Append(" | ");
            sb.Append(list[k].Value).Append("x ").Append(list[k].Key);
        }
        return sb.ToString();
    }

    // Resolve um endereço de execução gerenciado para o nome completo da função.
    // Endereços fora de código gerenciado não têm jit info e são ignorados.
    private static void AddFrame(List<string> frames, ulong address)
    {
        // Values below 64 KiB are never code addresses, so Mono is not queried for them.
        if (address < 0x10000) return;
        nint jitInfo = mono_jit_info_table_find(_domain, new IntPtr((long)address));
        if (jitInfo == IntPtr.Zero) return;
        nint method = mono_jit_info_get_method(jitInfo);
        if (method == IntPtr.Zero) return;
        if (!Names.TryGetValue(method, out string name))
        {
            nint s = mono_method_full_name(method, 0);
            name = s != IntPtr.Zero ? Marshal.PtrToStringAnsi(s) : "?";
            // The name string belongs to Mono. It is copied to a managed string first, then
            // released with mono_free.
            if (s != IntPtr.Zero) mono_free(s);
            Names[method] = name;
        }
        // Colapsa a mesma função repetida em sequência.
        if (frames.Count == 0 || frames[frames.Count - 1] != name) frames.Add(name);
    }
}
