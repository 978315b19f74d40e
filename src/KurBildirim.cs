namespace RenmeRix;

/// <summary>Kurulum ilerleme bildirimi: durum kodu, yüzde (-1 = belirsiz), inen ve toplam bayt.</summary>
internal readonly record struct KurBildirim(string Kod, int Yuzde = -1, long Inen = 0, long Toplam = 0);
