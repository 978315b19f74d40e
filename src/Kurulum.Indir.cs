namespace RenmeRix;

internal sealed partial class Kurulum
{
    /// <summary>Parçayı indirir: en çok Deneme kez, aralarda kısa bekleme. Takilma süresince hiç
    /// bayt gelmezse o deneme bırakılır; gelen baytlar ilerleBytes'a bildirilir. Çağıranın iptali
    /// indirmeyi hemen bitirir; son hata yukarı atılır.</summary>
    static async Task<byte[]> ParcaIndir(string taban, Parca p, Action<long> ilerleBytes, CancellationToken iptal, string sorgu)
    {
        for (var deneme = 1; ; deneme++)
        {
            using var takilma = CancellationTokenSource.CreateLinkedTokenSource(iptal);
            try
            {
                takilma.CancelAfter(Takilma);
                using var yanit = await Http.GetAsync(taban + KurYol + p.ad + sorgu, HttpCompletionOption.ResponseHeadersRead, takilma.Token);
                yanit.EnsureSuccessStatusCode();
                using var akis = await yanit.Content.ReadAsStreamAsync();
                // Okuma iptali dinlemeyebilir: süre dolunca ya da iptalde yanıt kapatılır.
                using var kes = takilma.Token.Register(yanit.Dispose);
                var govde = new MemoryStream(p.boySifre > 0 ? (int)p.boySifre : 0);
                var tampon = new byte[1 << 16];
                int n;
                while ((n = await akis.ReadAsync(tampon, 0, tampon.Length, takilma.Token)) > 0)
                {
                    govde.Write(tampon, 0, n);
                    takilma.CancelAfter(Takilma);
                    ilerleBytes(govde.Length);
                }
                takilma.Token.ThrowIfCancellationRequested();
                return govde.ToArray();
            }
            catch (Exception e) when (deneme < Deneme || takilma.IsCancellationRequested)
            {
                iptal.ThrowIfCancellationRequested();
                Yollar.Log($"parça indirilemedi ({deneme}. deneme) {p.ad}: {e.Message}");
                // Son denemede takılma, HttpClient zaman aşımı gibi TaskCanceledException olur ("ag").
                if (deneme >= Deneme) throw new TaskCanceledException("parça takıldı: " + p.ad, e);
            }
            await Task.Delay(TimeSpan.FromSeconds(deneme), iptal);
        }
    }
}
