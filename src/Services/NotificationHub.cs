/*
 * Polls the Windows notification listener on a dispatcher timer, turns each new toast into an
 * Alerta, and keeps live alerts by id while raising Added and Removed. Start must run first: it
 * asks for access and, only when access is allowed, runs one first poll and then starts the timer.
 * Each known id sits in the live dictionary or the ignored set, and toasts the hub itself removed
 * from the Windows center are also recorded as absorbed. Synthetic alerts from PushSynthetic share
 * the live dictionary, and Dismiss removes either kind. The owner supplies the window lookups and
 * the Engolir filter.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Threading;
using Windows.UI.Notifications;
using Windows.UI.Notifications.Management;

namespace Vitral.Services;

/// <summary>
/// Lê os toasts da central do Windows por polling (400 ms, ou 2,5 s em modo lento) e os
/// converte em alertas. Também guarda os alertas sintéticos gerados localmente.
/// </summary>
public sealed class NotificationHub
{
    /// <summary>
    /// Holds live alerts keyed by toast id, or by counter id for synthetic ones.
    /// </summary>
    readonly Dictionary<uint, Alerta> _vivos = [];
    /// <summary>
    /// Pruned on each poll to ids still present in the center.
    /// </summary>
    readonly HashSet<uint> _ignorados = [];     // sem conteúdo / não-toast: não tenta de novo
    /// <summary>
    /// Ids this hub removed from the center. Their disappearance is expected, so the vanish check
    /// skips them. Only Dismiss takes ids out.
    /// </summary>
    readonly HashSet<uint> _absorvidos = [];
    readonly DispatcherTimer _timer;
    UserNotificationListener _listener;
    /// <summary>
    /// Reentrancy guard. A tick that fires while an earlier poll is still awaiting is skipped
    /// instead of running a second poll at the same time.
    /// </summary>
    bool _ocupado;

    public Func<string, nint> FindWindowForAumid;
    public Func<string, nint> WindowByTitle;
    /// <summary>
    /// Returning true swallows the alert: the toast is removed from the center and no alert is
    /// stored or announced.
    /// </summary>
    public Func<Alerta, bool> Engolir;
    /// <summary>
    /// When true, every converted toast is removed from the Windows center even if it is not
    /// swallowed.
    /// </summary>
    public bool Absorver = true;

    public bool Disponivel { get; private set; }

    /// <summary>Alerta novo.</summary>
    public event Action<Alerta> Added;

    /// <summary>Alerta sumiu.</summary>
    public event Action<Alerta> Removed;

    /// <summary>
    /// Synthetic ids count upward from this value.
    /// </summary>
    uint _proxSintetico = 0xF0000000;

    public NotificationHub()
    {
        _timer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(400)
        };
        _timer.Tick += async (_, _) => await Poll(primeira: false);
    }

    public void SetSlow(bool lento)
    {
        _timer.Interval = TimeSpan.FromMilliseconds(lento ? 2500 : 400);
    }

    public async Task Start()
    {
        // Indisponível (fora do pacote, etc.) não é falha — o Vitral segue sem notificações.
        try
        {
            _listener = UserNotificationListener.Current;
            // Disponivel is true only for the Allowed status, and any exception leaves it false.
            Disponivel = await _listener.RequestAccessAsync()
                == UserNotificationListenerAccessStatus.Allowed;
        }
        catch { Disponivel = false; }

        // Without access, neither the poll nor the timer runs, so only synthetic alerts can ever
        // be live.
        if (!Disponivel) return;
        await Poll(primeira: true);
        _timer.Start();
    }

    public IEnumerable<Alerta> Todos => _vivos.Values;

    async Task Poll(bool primeira)
    {
        if (_ocupado || _listener is null) return;
        _ocupado = true;
        try
        {
            var notifs = await _listener.GetNotificationsAsync(NotificationKinds.Toast);
            // Gathers every id currently in the center, for the vanish check and for pruning.
            var ids = new HashSet<uint>();

            foreach (var n in notifs)
            {
                ids.Add(n.Id);
                // Known ids are skipped, so each toast is converted at most once while its id
                // stays tracked.
                if (_vivos.ContainsKey(n.Id) || _ignorados.Contains(n.Id)) continue;

                // Só o primeiro passe: notificação antiga parada na central não entra.
                if (primeira && DateTimeOffset.Now - n.CreationTime > TimeSpan.FromMinutes(30))
                {
                    // On the first pass, a toast created 45 minutes ago is ignored. Later passes
                    // do not check age.
                    _ignorados.Add(n.Id);
                    continue;
                }

                // A null result means no AUMID or no text. The id is then ignored rather than
                // retried.
                var a = await Converter(n);
                if (a is null)
                {
                    _ignorados.Add(n.Id);
                    continue;
                }

                var engoliu = Engolir?.Invoke(a) ?? false;
                // A failed removal is swallowed, yet the id is still marked absorbed.
                if (Absorver || engoliu)
                {
                    try { _listener.RemoveNotification(n.Id); } catch { }
                    _absorvidos.Add(n.Id);
                }

                if (!engoliu)
                {
                    _vivos[n.Id] = a;
                    Added?.Invoke(a);
                }
            }

            // Sumiu da central sem ter sido absorvido por nós.
            foreach (var id in _vivos.Keys.Where(k => !_vivos[k].Sintetico && !_absorvidos.Contains(k) && !ids.Contains(k)).ToList())
            {
                // Only real toasts that were not absorbed and whose id left the center end here.
                // The key list was copied first so removing entries is allowed.
                var v = _vivos[id];
                _vivos.Remove(id);
                Removed?.Invoke(v);
            }

            _ignorados.IntersectWith(ids);   // id morto não precisa mais de lembrança
        }
        catch
        {
        }
        finally { _ocupado = false; }
    }

    /// <summary>
    /// Returns null when the AUMID cannot be read or is empty, or when the toast has no non-blank
    /// text.
    /// </summary>
    async Task<Alerta> Converter(UserNotification n)
    {
        string aumid = null, app = null;
        try { aumid = n.AppInfo.AppUserModelId; app = n.AppInfo.DisplayInfo.DisplayName; } catch { }
        if (string.IsNullOrEmpty(aumid)) return null;

        // Runs before the text check, so toasts later rejected for having no text still reach it.
        Banners.Silence(aumid);

        var textos = n.Notification?.Visual?.GetBinding(KnownNotificationBindings.ToastGeneric)
            ?.GetTextElements().Select(t => t.Text).Where(t => !string.IsNullOrWhiteSpace(t)).ToList()
            ?? [];

        if (textos.Count == 0) return null;   // nada para mostrar — ignora permanentemente

        // Tries Icons first and falls back to the package logo at 96x96. Any failure leaves the
        // icon null.
        var icone = Icons.ForAumid(aumid);
        if (icone is null)
        {
            try
            {
                using var stream = await n.AppInfo.DisplayInfo.GetLogo(new Windows.Foundation.Size(96, 96))
                    .OpenReadAsync();
                icone = Icons.FromStream(stream.AsStreamForRead());
            }
            catch { }
        }

        // For texts ["Ana", "oi", "tudo bem"], Titulo is "Ana" and Corpo is "oi\ntudo bem". A
        // blank display name falls back to WindowTracker.NomeDoApp.
        var a = new Alerta
        {
            Id = n.Id,
            AppKey = aumid.ToLowerInvariant(),
            Aumid = aumid,
            AppName = string.IsNullOrWhiteSpace(app) ? WindowTracker.NomeDoApp(null, aumid) : app,
            Titulo = textos[0],
            Corpo = string.Join("\n", textos.Skip(1)),
            Quando = n.CreationTime,
            Icone = icone
        };

        // Runs before AppActions.Fill, so whatever it sets on the alert is in place when actions
        // are chosen.
        Sites.Aplicar(a, textos);
        AppActions.Fill(a, this);
        return a;
    }

    /// <summary>
    /// Alerta calculado localmente. Entra na mesma central dos demais. <paramref name="key"/> controla a
    /// substituição: com <paramref name="substitui"/>, o alerta anterior com a mesma chave sai.
    /// </summary>
    public Alerta PushSynthetic(string key, string app, string titulo, string corpo, AppIcon icone,
        IEnumerable<AlertAction> acoes, bool peek = false, int autoFecharMs = 0, bool substitui = true,
        Color? cor = null)
    {
        // Dismisses every live synthetic alert with the same key, raising Removed for each, before
        // adding the new one. Real toasts sharing that AppKey are left alone.
        if (substitui)
            foreach (var v in _vivos.Values.Where(v => v.Sintetico && v.AppKey == key).ToList())
                Dismiss(v);

        var a = new Alerta
        {
            Id = _proxSintetico++,
            AppKey = key,
            AppName = app,
            Titulo = titulo,
            Corpo = corpo,
            Quando = DateTimeOffset.Now,
            Icone = icone,
            Sintetico = true,
            Peek = peek,
            AutoFecharMs = autoFecharMs,
            Cor = cor,
        };
        // Caller actions come first and "Dispensar" is always appended last, matching the order
        // used for toasts.
        a.Acoes.AddRange(acoes);
        a.Acoes.Add(new AlertAction { Label = "Dispensar", Glyph = "\uE711", Run = () => { } });
        _vivos[a.Id] = a;
        Added?.Invoke(a);
        return a;
    }

    public void Dismiss(Alerta a)
    {
        // An unknown id is a no-op and raises no event. Synthetic ids are never sent to the
        // listener.
        if (!_vivos.Remove(a.Id)) return;
        _absorvidos.Remove(a.Id);
        if (!a.Sintetico)
            try { _listener?.RemoveNotification(a.Id); } catch { }
        Removed?.Invoke(a);
    }

    /// <summary>
    /// Ativa a janela do app se estiver aberta; senão abre o app (ou o site).
    /// </summary>
    public void OpenApp(Alerta a)
    {
        // Site alerts look for a window titled with the app name, where 0 means none was found,
        // and otherwise launch SiteUrl.
        if (a.Site is not null)
        {
            var janela = WindowByTitle?.Invoke(a.AppName) ?? 0;
            if (janela != 0) Native.Activate(janela);
            else Launch.Uri(a.SiteUrl);
            return;
        }

        // A missing callback also yields 0, which falls through to launching by AUMID.
        var aberta = FindWindowForAumid?.Invoke(a.Aumid) ?? 0;
        if (aberta != 0) Native.Activate(aberta);
        else Launch.Aumid(a.Aumid);
    }
}
