using System.Drawing;
using System.Drawing.Drawing2D;

namespace RenmeRix;

/// <summary>Oyna'ya basılınca ekranı kaplayan ışık katmanı: çerçevesiz, en üstte, görev çubuğunda
/// düğmesi olmayan pencere; Oyna düğmesinin merkezinde ölçeğe göre parlar. Kendi iş parçacığında
/// ve kendi mesaj döngüsünde yaşar; istekler o döngüdeki saatle işlenir.</summary>
sealed class IsikKatmani
{
    private readonly TaskCompletionSource<bool> _hazir = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource<bool> _bitti = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private volatile int _istek; // 0 = bekle, 1 = serbest (sönerek kapan), 2 = kes (hemen kapan)

    /// <summary>Katman ekrana çıkınca true; açılamazsa false.</summary>
    public Task<bool> Hazir => _hazir.Task;

    /// <summary>Katman kapanınca tamamlanır.</summary>
    public Task Bitti => _bitti.Task;

    public IsikKatmani(Rectangle ekran, Rectangle sinir, Point merkez, double olcek)
    {
        var parcacik = new Thread(() =>
        {
            try
            {
                using var form = new Form
                {
                    FormBorderStyle = FormBorderStyle.None,
                    ShowInTaskbar = false,
                    TopMost = true,
                    StartPosition = FormStartPosition.Manual,
                    Bounds = ekran,
                    BackColor = Color.Black,
                    Opacity = 0.9,
                };
                var yaricap = (int)Math.Round(260 * olcek);
                var yerel = new Point(merkez.X - ekran.X, merkez.Y - ekran.Y);
                form.Paint += (_, e) =>
                {
                    using var yol = new GraphicsPath();
                    yol.AddEllipse(yerel.X - yaricap, yerel.Y - yaricap, 2 * yaricap, 2 * yaricap);
                    using var firca = new PathGradientBrush(yol)
                    {
                        CenterColor = Color.FromArgb(255, 236, 200),
                        SurroundColors = new[] { Color.Black },
                    };
                    e.Graphics.FillPath(firca, yol);
                };
                form.Shown += (_, _) => _hazir.TrySetResult(true);
                var parlaklik = form.Opacity;
                using var saat = new System.Windows.Forms.Timer { Interval = 40 };
                saat.Tick += (_, _) =>
                {
                    if (_istek == 2 || (_istek == 1 && (parlaklik -= 0.06) <= 0))
                    {
                        form.Close();
                    }
                    else if (_istek == 1)
                    {
                        form.Opacity = parlaklik;
                    }
                };
                saat.Start();
                Application.Run(form);
            }
            catch (Exception e) when (e is not ThreadAbortException) // süreç kapanırken kesilmesi hata değil
            {
                Yollar.Log("ışık katmanı açılamadı: " + e.Message);
            }
            finally
            {
                _hazir.TrySetResult(false);
                _bitti.TrySetResult(true);
            }
        }) { IsBackground = true, Name = "IsikKatmani" };
        parcacik.SetApartmentState(ApartmentState.STA);
        parcacik.Start();
    }

    /// <summary>Oyun penceresi hazır: katman sönerek kapanır.</summary>
    public void Serbest()
    {
        if (_istek == 0)
        {
            _istek = 1;
        }
    }

    /// <summary>Oyun açılamadı: katman hemen kapanır.</summary>
    public void Kes() => _istek = 2;
}
