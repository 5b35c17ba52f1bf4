/*
 * Mirrors the Windows system media session into properties the UI reads: title, artist, album,
 * cover, play state, skip availability and timeline. Start gets the session manager, and its
 * session events are posted to the captured dispatcher. Trocar then moves the three per-session
 * subscriptions to the chosen session and rereads everything. Session events are posted the same
 * way, so property writes happen on the dispatcher's thread. Changed fires after full reads and
 * playback reads, but not after timeline-only reads.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Media.Control;
using Windows.Storage.Streams;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using IO = System.IO;

namespace Vitral.Services;

public sealed class MediaWatcher
{
    private GlobalSystemMediaTransportControlsSessionManager? _mgr;
    private GlobalSystemMediaTransportControlsSession? _sessao;

    public event Action? Changed;

    /// <summary>
    /// True only when a session exists and it reported a non-empty title.
    /// </summary>
    public bool Tem => _sessao is not null && !string.IsNullOrEmpty(Titulo);

    public string? Titulo { get; private set; }
    public string? Artista { get; private set; }
    public string? Album { get; private set; }
    public bool Tocando { get; private set; }
    public ImageSource? Capa { get; private set; }
    public string? AppId { get; private set; }
    public bool PodeVoltar { get; private set; }
    public bool PodeAvancar { get; private set; }
    public TimeSpan Posicao { get; private set; }
    public TimeSpan Duracao { get; private set; }
    public DateTimeOffset LidoEm { get; private set; }

    /// <summary>
    /// This is the dispatcher of the constructing thread, so every handler posts back to that
    /// thread.
    /// </summary>
    private readonly Dispatcher _ui = Dispatcher.CurrentDispatcher;

    /// <summary>
    /// If the manager request throws, nothing is subscribed and all properties stay unset.
    /// </summary>
    public async void Start()
    {
        try
        {
            _mgr = await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
            _mgr.CurrentSessionChanged += (s, e) => _ui.BeginInvoke(new Action(Trocar));
            _mgr.SessionsChanged += (s, e) => _ui.BeginInvoke(new Action(Trocar));
            // Initial read, because the events only report later changes.
            Trocar();
        }
        catch { }
    }

    private void Trocar()
    {
        // Prefers the current session and falls back to the first listed one; this is null when
        // there are none.
        var sess = _mgr?.GetCurrentSession()
                   ?? _mgr?.GetSessions().FirstOrDefault();
        // Handlers are moved only when the session object changes, but the data is reread either
        // way.
        if (!ReferenceEquals(sess, _sessao))
        {
            if (_sessao is not null)
            {
                _sessao.MediaPropertiesChanged -= OnProps;
                _sessao.PlaybackInfoChanged -= OnPlay;
                _sessao.TimelinePropertiesChanged -= OnTempo;
            }
            _sessao = sess;
            if (_sessao is not null)
            {
                _sessao.MediaPropertiesChanged += OnProps;
                _sessao.PlaybackInfoChanged += OnPlay;
                _sessao.TimelinePropertiesChanged += OnTempo;
            }
        }
        LerTudo();
    }

    private void OnProps(GlobalSystemMediaTransportControlsSession s,
                         MediaPropertiesChangedEventArgs e) => _ui.BeginInvoke(new Action(() => { LerTudo(); }));
    private void OnPlay(GlobalSystemMediaTransportControlsSession s,
                        PlaybackInfoChangedEventArgs e) => _ui.BeginInvoke(new Action(() =>
        { LerPlay(); Changed?.Invoke(); }));
    private void OnTempo(GlobalSystemMediaTransportControlsSession s,
                         TimelinePropertiesChangedEventArgs e) => _ui.BeginInvoke(new Action(LerTempo));

    private async Task LerTudo()
    {
        var sess = _sessao;
        // Clearing title and cover makes Tem false; the other fields keep their last values.
        if (sess is null)
        {
            Titulo = null;
            Capa = null;
            Changed?.Invoke();
            return;
        }
        try
        {
            AppId = sess.SourceAppUserModelId;
            var props = await sess.TryGetMediaPropertiesAsync();
            // The session may have been swapped during the await, so results for the old one are
            // dropped.
            if (!ReferenceEquals(sess, _sessao)) return;
            var titulo = props?.Title;
            // An empty Artist falls back to AlbumArtist, e.g. Artist "" and AlbumArtist "X" gives
            // "X".
            var artista = !string.IsNullOrEmpty(props?.Artist) ? props?.Artist : props?.AlbumArtist;
            bool mudou = titulo != Titulo || artista != Artista;
            Titulo = titulo; Artista = artista; Album = props?.AlbumTitle;
            // The cover is decoded only when title or artist changed, so other property changes
            // keep the current cover.
            if (mudou)
            {
                var capa = await CapaDe(props?.Thumbnail);
                // A newer read may have changed the track during the decode: then its cover wins.
                if (ReferenceEquals(sess, _sessao) && titulo == Titulo && artista == Artista) Capa = capa;
            }
        }
        catch { }
        // These still run when the properties read throws.
        LerPlay();
        LerTempo();
        Changed?.Invoke();
    }

    public async void PlayPause()
    {
        // With no session, the await throws and is swallowed, so the call does nothing.
        try { await _sessao?.TryTogglePlayPauseAsync()!; } catch { }
    }

    public async void Proxima()
    {
        try { await _sessao?.TrySkipNextAsync()!; } catch { }
    }

    public async void Anterior()
    {
        try { await _sessao?.TrySkipPreviousAsync()!; } catch { }
    }

    private void LerPlay()
    {
        var sess = _sessao;
        if (sess is null) return;
        try
        {
            var info = sess.GetPlaybackInfo();
            if (!ReferenceEquals(sess, _sessao)) return;
            // Only the Playing status counts; paused, stopped and any other status give false.
            Tocando = info?.PlaybackStatus
                      == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;
            PodeVoltar = info?.Controls.IsPreviousEnabled ?? false;
            PodeAvancar = info?.Controls.IsNextEnabled ?? false;
        }
        catch { }
    }

    private void LerTempo()
    {
        var sess = _sessao;
        if (sess is null) return;
        try
        {
            var tl = sess.GetTimelineProperties();
            if (tl is null)
                return;      // sem timeline → não derruba os valores anteriores
            Posicao = tl.Position;
            // For example, a start of 0:00 and an end of 3:30 give a duration of 3:30.
            Duracao = tl.EndTime - tl.StartTime;
            // This is the source's own update time, so PosicaoAgora extrapolates from when the
            // position was sampled.
            LidoEm = tl.LastUpdatedTime;
        }
        catch { }
    }

    // Posição projetada desde a última leitura, limitada à duração.
    public TimeSpan PosicaoAgora
    {
        get
        {
            // When paused or never read, the stored position is returned as is.
            if (!Tocando || LidoEm == default) return Posicao;
            // Example: Posicao 1:00 read 5 s ago gives 1:05, or 1:03 if Duracao is 1:03; a zero
            // Duracao skips the clamp.
            var p = Posicao + (DateTimeOffset.Now - LidoEm);
            return p > Duracao && Duracao > TimeSpan.Zero ? Duracao : p;
        }
    }

    private static async Task<ImageSource?> CapaDe(IRandomAccessStreamReference? r)
    {
        if (r is null) return null;
        try
        {
            using var ras = await r.OpenReadAsync();
            using var s = ras.AsStreamForRead();
            // Copies the thumbnail into memory, and OnLoad decodes it fully at EndInit, so the
            // source streams can be disposed right after.
            var ms = new IO.MemoryStream();
            await s.CopyToAsync(ms);
            ms.Position = 0;
            var img = new BitmapImage();
            img.BeginInit();
            img.CacheOption = BitmapCacheOption.OnLoad;
            // Only the width is set, so WPF scales the height to keep the aspect ratio.
            img.DecodePixelWidth = 160;
            img.StreamSource = ms;
            img.EndInit();
            // Freezing makes the bitmap read-only and usable from any thread.
            img.Freeze();
            return img;
        }
        catch { return null; }
    }
}
