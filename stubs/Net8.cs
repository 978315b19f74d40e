// Stand-in for .NET 8 framework members that net48 and the Polyfill package lack. Compiled into
// RenmeRix.exe; on .NET 8 the framework itself supplies every one of these.
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

static class Net8Uyum
{
    extension(Environment)
    {
        /// <summary>Milliseconds on the system's monotonic clock, as a 64-bit count.</summary>
        public static long TickCount64 => System.Diagnostics.Stopwatch.GetTimestamp() * 1000 / System.Diagnostics.Stopwatch.Frequency;
    }

    extension(nint)
    {
        public static nint Zero => IntPtr.Zero;
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>What the compiler calls for array ranges such as args[1..].</summary>
    static class RuntimeHelpers
    {
        public static T[] GetSubArray<T>(T[] dizi, Range aralik)
        {
            var (bas, uzunluk) = aralik.GetOffsetAndLength(dizi.Length);
            var sonuc = new T[uzunluk];
            Array.Copy(dizi, bas, sonuc, 0, uzunluk);
            return sonuc;
        }
    }
}

namespace System.Net.Http
{
    /// <summary>.NET 8's error for a broken response body.</summary>
    class HttpIOException : IOException { }
}

namespace System.Security.Cryptography
{
    /// <summary>AES-GCM with the framework's argument order, handed on to BouncyCastle's GCM.</summary>
    sealed class AesGcm : IDisposable
    {
        readonly byte[] _anahtar;
        readonly int _etiketBoy;

        public AesGcm(byte[] anahtar, int etiketBoy)
        {
            _anahtar = (byte[])anahtar.Clone();
            _etiketBoy = etiketBoy;
        }

        GcmBlockCipher Hazirla(bool sifrele, byte[] nonce)
        {
            var gcm = new GcmBlockCipher(new AesEngine());
            gcm.Init(sifrele, new AeadParameters(new KeyParameter(_anahtar), _etiketBoy * 8, nonce));
            return gcm;
        }

        public void Encrypt(byte[] nonce, byte[] acik, byte[] sifreli, byte[] etiket)
        {
            var gcm = Hazirla(true, nonce);
            var cikis = new byte[gcm.GetOutputSize(acik.Length)];
            var n = gcm.ProcessBytes(acik, 0, acik.Length, cikis, 0);
            gcm.DoFinal(cikis, n);
            Buffer.BlockCopy(cikis, 0, sifreli, 0, acik.Length);
            Buffer.BlockCopy(cikis, acik.Length, etiket, 0, _etiketBoy);
        }

        /// <summary>The plain text is written only once the tag has been checked, so
        /// sifreli and acik may be the same array.</summary>
        public void Decrypt(byte[] nonce, byte[] sifreli, byte[] etiket, byte[] acik)
        {
            var gcm = Hazirla(false, nonce);
            var cikis = new byte[sifreli.Length];
            var n = gcm.ProcessBytes(sifreli, 0, sifreli.Length, cikis, 0);
            n += gcm.ProcessBytes(etiket, 0, etiket.Length, cikis, n);
            try { gcm.DoFinal(cikis, n); }
            catch (Org.BouncyCastle.Crypto.InvalidCipherTextException e) { throw new CryptographicException("etiket tutmadı", e); }
            Buffer.BlockCopy(cikis, 0, acik, 0, sifreli.Length);
        }

        public void Dispose() => Array.Clear(_anahtar, 0, _anahtar.Length);
    }
}

namespace RenmeRix
{
    /// <summary>What the .NET 6+ Windows Forms SDK generates: on net48, visual styles and GDI+ text.</summary>
    static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}
