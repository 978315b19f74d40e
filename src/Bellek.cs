using System.Runtime;
using System.Runtime.InteropServices;

namespace RenmeRix;

/// <summary>İşlem belleğini geri verir: büyük parçalar ve oyun açıkken launcher az yer tutsun.</summary>
static class Bellek
{
    [DllImport("kernel32")]
    static extern bool SetProcessWorkingSetSize(nint surec, nint enAz, nint enCok);

    /// <summary>Bloklayan, sıkıştıran tam toplama; büyük nesne yığını da sıkıştırılır.</summary>
    public static void Bosalt()
    {
        GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
        GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true, compacting: true);
    }

    /// <summary>Bosalt, ardından Windows'tan çalışma kümesini kırpmasını ister (-1: bu süreç).</summary>
    public static void Kucult()
    {
        Bosalt();
        SetProcessWorkingSetSize(-1, -1, -1);
    }
}
