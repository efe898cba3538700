/*
 * Coordinates a media catalog browser, its player, access licensing and app updates from one
 * window. A source import runs on a worker thread through `client`, is written to `vault`, and
 * only then replaces `state`; `RebuildGroups` and `Filter` then rebuild the visible rows from
 * `state`, `section` or `episodes`. The `operation` field allows one cancellable load at a time,
 * and `selectionRequest` is a generation counter that discards play and episode results once the
 * user has moved on. `lease.Permitted` gates imports, playback and the license overlay; it is
 * rechecked on load, on activation and once a minute by `accessTimer`. Closing is deferred until
 * the player has been disposed asynchronously.
 */
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Peldera.Windows;

public partial class MainWindow : Window {
  private readonly Vault vault;
  private readonly CatalogClient client = new();
  /// <summary>
  /// The current library: source, catalog, favorites, positions and managed revision and code.
  /// Imports and removals replace the whole object instead of changing it, and `PlayEntry`'s
  /// position callback relies on that through `ReferenceEquals`.
  /// </summary>
  private SavedState state = new();
  /// <summary>
  /// Holds the `Tag` of the active navigation button; `Items` keeps entries whose `Kind` equals it,
  /// except for "favorites".
  /// </summary>
  private string section = "live";
  /// <summary>
  /// When non-null, replaces the section view in `Items` while one series' episodes are shown;
  /// section changes, Back, import and removal clear it.
  /// </summary>
  private List<Entry>? episodes;
  private List<CatalogRow> rows = [];
  /// <summary>
  /// Non-null while an import, episode load or managed removal runs; the entry points check it so
  /// these never overlap.
  /// </summary>
  private CancellationTokenSource? operation;
  /// <summary>
  /// `updating` keeps `Filter` from running mid-reset in `RebuildGroups`; `shutdownReady` lets the
  /// second `Close` in `OnClosing` go through.
  /// </summary>
  private bool updating, closing, shutdownReady, fullscreen;
  private WindowState previousState;
  private GridLength previousLibraryWidth;
  private Source? pendingSource;
  private readonly AccessLease lease = new();
  private LicenseService? licenses;
  /// <summary>
  /// Each tick re-evaluates the lease; every 60th tick also starts a license check.
  /// </summary>
  private readonly DispatcherTimer accessTimer = new() { Interval = TimeSpan.FromSeconds(1) };
  /// <summary>
  /// Debounces search typing: `Filter` runs 180 ms after the last keystroke.
  /// </summary>
  private readonly DispatcherTimer searchTimer = new() { Interval = TimeSpan.FromMilliseconds(180) };
  /// <summary>
  /// Cancelled once in `OnClosing`; every operation token is linked to it, so all pending work
  /// stops on shutdown.
  /// </summary>
  private readonly CancellationTokenSource lifetime = new();
  private bool checkingLicense;
  private int accessTicks;
  /// <summary>
  /// Incremented whenever a pending selection must be abandoned; `PlayEntry` compares its captured
  /// value after each await.
  /// </summary>
  private long selectionRequest;
  private readonly UserPreferences preferences;
  private readonly AppUpdater updater;
  private UpdatePackage? availableUpdate;
  private ReadyUpdate? readyUpdate;
  private bool updatingApp;
  private DateTimeOffset? lastLicenseCheck;

  public MainWindow() : this(new Vault()) { }
  /// <summary>
  /// `InitializeComponent` must run first because every later step touches named controls.
  /// </summary>
  public MainWindow(Vault storage) {
    vault = storage;
    InitializeComponent();
    preferences = UserPreferences.Load(vault.DataDirectory);
    updater = new(ServiceConfiguration.Load(), vault.DataDirectory, AppInfo.CurrentVersion);
    VersionBadge.Text = $"WINDOWS · {AppInfo.VersionName}";
    Player.ConfigureBuffer(preferences.BufferSeconds);
    // Populated before the saved library is loaded, so it sees the initial empty state;
    // `Preferences_Click` repopulates it with the current values.
    PreferencesEditor.Populate(preferences, state.Source?.Name, false);
    PreferencesEditor.Dismissed += () => { PreferencesPanel.Visibility = Visibility.Collapsed; RefreshSurface(); };
    // Goes through `Source_Click`, which itself refuses to open the editor without a permitted
    // lease.
    PreferencesEditor.EditSourceRequested += () => { PreferencesPanel.Visibility = Visibility.Collapsed; Source_Click(this, new()); };
    PreferencesEditor.VerifyRequested += async () => await CheckLicense();
    PreferencesEditor.CheckRequested += async () => await CheckUpdates(false);
    PreferencesEditor.DownloadRequested += async () => await DownloadUpdate();
    // Acts only when a downloaded update is ready; `Close` then takes the normal `OnClosing` path
    // with `RestartOnExit` set.
    PreferencesEditor.ApplyRequested += () => {
      if (readyUpdate is not null && Application.Current is App application) {
        application.RestartOnExit = true;
        Close();
      }
    };
    PreferencesEditor.BufferChanged += seconds => {
      preferences.BufferSeconds = seconds;
      Player.ConfigureBuffer(seconds);
      SavePreferences();
    };
    PreferencesEditor.AutomaticChanged += automatic => {
      preferences.AutomaticUpdates = automatic;
      SavePreferences();
      if (automatic) _ = CheckUpdates(true);
    };
    // An update downloaded in an earlier session is reported at startup.
    readyUpdate = updater.GetReady();
    if (readyUpdate is not null)
      PreferencesEditor.ShowUpdate($"Versão {readyUpdate.Package.VersionName} pronta. Será aplicada ao reabrir.", false, false, true, readyUpdate.Package.Notes);
    // Keeps the window 20 px inside the work area. For example, a 900 px height on an 860 px work
    // area becomes 840, and `MinHeight` is lowered so it never exceeds that.
    Width = Math.Min(Width, SystemParameters.WorkArea.Width - 20);
    Height = Math.Min(Height, SystemParameters.WorkArea.Height - 20);
    MinWidth = Math.Min(MinWidth, Width);
    MinHeight = Math.Min(MinHeight, Height);
    // A failed load keeps the empty initial state and reports the problem instead of stopping
    // startup.
    try { state = vault.Load(); } catch { Status.Text = "Não foi possível abrir a biblioteca salva. Conecte sua fonte novamente."; }
    SourceLabel.Text = state.Source?.Name ?? "Nenhuma fonte conectada";
    // The player asks this before starting playback, so playback needs a permitted lease and a
    // window that is not closing.
    Player.CanPlay = () => lease.Permitted && !closing;
    RebuildGroups();
    MarkSection();
    // `replace` is true when the submitted source compares unequal to the current one; the import
    // then drops favorites and positions.
    SourceEditor.Submitted += async source => { pendingSource = source; await Import(source, state.Source != source); };
    SourceEditor.Dismissed += () => { SettingsPanel.Visibility = Visibility.Collapsed; RefreshSurface(); };
    Player.ChannelRequested += async direction => await ChangeChannel(direction);
    Player.FullscreenRequested += ToggleFullscreen;
    Player.CurrentChanged += MarkPlaying;
    searchTimer.Tick += (_, _) => { searchTimer.Stop(); Filter(); };
    // The update check is fire-and-forget, but the license check is awaited, so the access timer
    // only starts after the first check has finished.
    Loaded += async (_, _) => { if (preferences.AutomaticUpdates) _ = CheckUpdates(true); await CheckLicense(); if (!closing) accessTimer.Start(); };
    Activated += async (_, _) => { if (IsLoaded && !closing) await CheckLicense(); };
    // With a 1-second interval, `accessTicks % 60` gives one license check per minute.
    accessTimer.Tick += async (_, _) => { UpdateAccess(); if (++accessTicks % 60 == 0) await CheckLicense(); };
  }

  /// <summary>
  /// On the first pass the close is cancelled while async cleanup runs; the `finally` then sets
  /// `shutdownReady` and calls `Close` again, which passes straight through. `closing` stops a
  /// second close request from repeating the cleanup.
  /// </summary>
  protected override async void OnClosing(CancelEventArgs e) {
    if (shutdownReady) { base.OnClosing(e); return; }
    e.Cancel = true;
    base.OnClosing(e);
    if (closing) return;
    closing = true;
    // Cancelling `lifetime` makes pending checks, imports and downloads end with
    // `OperationCanceledException`; their handlers ignore it while `closing` is set.
    accessTimer.Stop(); searchTimer.Stop(); lifetime.Cancel();
    operation?.Cancel();
    // Disposal and the final `Close` sit in `finally`, so the window still closes if player
    // disposal throws.
    try { await Player.DisposeAsync(); }
    finally { licenses?.Dispose(); updater.Dispose(); client.Dispose(); shutdownReady = true; Close(); }
  }

  /// <summary>
  /// A save failure is only reported in the status line; the in-memory preferences stay as changed.
  /// </summary>
  private void SavePreferences() {
    try { preferences.Save(vault.DataDirectory); }
    catch { Status.Text = "Não foi possível salvar as configurações."; }
  }

  /// <summary>
  /// Leaves fullscreen first so the panel can be seen.
  /// </summary>
  private void Preferences_Click(object sender, RoutedEventArgs e) {
    if (fullscreen) ToggleFullscreen();
    PreferencesEditor.Populate(preferences, state.Source?.Name, state.IsManaged);
    PreferencesPanel.Visibility = Visibility.Visible;
    RefreshSurface();
    UpdateAccess();
  }

  /// <summary>
  /// `updatingApp` is shared with `DownloadUpdate`, so a check and a download never overlap.
  /// </summary>
  private async Task CheckUpdates(bool automatic) {
    if (updatingApp || closing) return;
    updatingApp = true;
    PreferencesEditor.ShowUpdate("Verificando novas versões…", true);
    try {
      availableUpdate = await updater.Check(lifetime.Token);
      readyUpdate = updater.GetReady();
      // A ready update wins unless a newer one is published. For example, ready 1.4 and available
      // 1.4 shows the ready message, while available 1.5 goes on to offer 1.5.
      if (readyUpdate is not null && (availableUpdate is null || readyUpdate.Package.Version >= availableUpdate.Version)) {
        PreferencesEditor.ShowUpdate($"Versão {readyUpdate.Package.VersionName} pronta. Será aplicada ao reabrir.", false, false, true, readyUpdate.Package.Notes);
        return;
      }
      if (availableUpdate is null) { PreferencesEditor.ShowUpdate("Nenhuma versão mais recente foi publicada para este aplicativo."); return; }
      // The flag is cleared before the call because `DownloadUpdate` returns immediately while it
      // is set; `finally` clears it again afterwards.
      if (automatic && preferences.AutomaticUpdates) {
        updatingApp = false;
        await DownloadUpdate();
        return;
      }
      PreferencesEditor.ShowUpdate($"Nova versão disponível: {availableUpdate.VersionName}.", false, true, false, availableUpdate.Notes);
    } catch (OperationCanceledException) when (closing) { }
    catch { PreferencesEditor.ShowUpdate("Não foi possível consultar atualizações. Confira a conexão e tente novamente.", false, false, readyUpdate is not null); }
    finally { updatingApp = false; }
  }

  /// <summary>
  /// Needs an `availableUpdate` from an earlier `CheckUpdates`. The `Progress&lt;int&gt;` is
  /// created on the UI thread, so its callbacks update the editor there.
  /// </summary>
  private async Task DownloadUpdate() {
    if (updatingApp || closing || availableUpdate is null) return;
    updatingApp = true;
    try {
      var progress = new Progress<int>(percent => {
        if (!closing) PreferencesEditor.ShowUpdate($"Baixando atualização · {percent}%", true, false, false, availableUpdate.Notes, percent);
      });
      PreferencesEditor.ShowUpdate("Baixando atualização…", true, false, false, availableUpdate.Notes, 0);
      readyUpdate = await updater.Download(availableUpdate, progress, lifetime.Token);
      PreferencesEditor.ShowUpdate($"Versão {readyUpdate.Package.VersionName} pronta. Será aplicada ao reabrir.", false, false, true, readyUpdate.Package.Notes);
      // Marks the preferences button so the user sees that an update is waiting.
      PreferencesButton.Content = "Configurações •";
    } catch (OperationCanceledException) when (closing) { }
    catch { PreferencesEditor.ShowUpdate("Não foi possível preparar a atualização. A versão atual foi preservada. Tente novamente.", false, true, readyUpdate is not null); }
    finally { updatingApp = false; }
  }

  private async void CheckLicense_Click(object sender, RoutedEventArgs e) => await CheckLicense();
  /// <summary>
  /// `checkingLicense` blocks re-entry from the timer, the activation handler and the button. The
  /// tick count is taken before the request and passed with the reply to `lease.Apply`.
  /// </summary>
  private async Task CheckLicense() {
    if (checkingLicense || closing) return;
    checkingLicense = true;
    CheckLicenseButton.IsEnabled = false;
    var started = Environment.TickCount64;
    try {
      licenses ??= new LicenseService();
      // Sends the stored managed revision and code along with the request.
      var reply = await licenses.Check(lifetime.Token, state.ManagedRevision, state.ManagedCode);
      lease.Apply(reply, started);
      lastLicenseCheck = DateTimeOffset.Now;
      LicenseMessage.Text = reply.Status switch {
        "TRIAL" => "Seu teste gratuito está ativo.",
        "ACTIVE" => "Acesso liberado pelo administrador.",
        "BLOCKED" => "O administrador bloqueou o acesso deste PC.",
        "EXPIRED" => "Seu teste terminou. Envie o código ao administrador para ativar.",
        _ => "Não foi possível autorizar este PC."
      };
      // A managed source is applied in the background, and only while the lease permits.
      if (lease.Permitted && reply.SourceConfig is not null)
        _ = ApplyManagedSource(reply.SourceConfig, reply.Code);
      if (reply.SourceConfigError) Status.Text = "A configuração do administrador precisa ser revisada no painel.";
    } catch (OperationCanceledException) when (closing) { return; }
    catch { LicenseMessage.Text = lease.Permitted ? "Sem conexão com o painel. A autorização atual vale por até 15 minutos." : "Não foi possível verificar o acesso. Confira a conexão e tente novamente."; }
    finally {
      // Runs even after the `return` in the cancellation catch; the UI is only touched when the
      // window is not closing.
      checkingLicense = false;
      if (!closing) { CheckLicenseButton.IsEnabled = true; UpdateAccess(); }
    }
  }

  /// <summary>
  /// The video surface is shown only while none of the four overlay panels is visible.
  /// </summary>
  private void RefreshSurface() => Player.ShowSurface(
      LicenseGate.Visibility != Visibility.Visible && SettingsPanel.Visibility != Visibility.Visible &&
      ConfirmationPanel.Visibility != Visibility.Visible && PreferencesPanel.Visibility != Visibility.Visible);

  /// <summary>
  /// Rebuilds the license gate and labels from `lease.Reply`. When access is not permitted, it also
  /// invalidates pending selections, cancels any running operation and stops playback.
  /// </summary>
  private void UpdateAccess() {
    var permitted = lease.Permitted;
    LicenseGate.Visibility = permitted ? Visibility.Collapsed : Visibility.Visible;
    var reply = lease.Reply;
    DeviceCode.Text = reply?.Code ?? "Aguardando conexão…";
    LicenseTitle.Text = reply?.Status switch {
      "BLOCKED" => "Acesso bloqueado",
      "EXPIRED" => "Seu teste terminou",
      _ => "Seu acesso ao Peldera"
    };
    // `TrialEndsAt` is Unix seconds; a missing reply or zero gives an empty line.
    TrialEnd.Text = reply?.TrialEndsAt > 0
        ? "Fim do teste: " + DateTimeOffset.FromUnixTimeSeconds(reply.TrialEndsAt).ToLocalTime().ToString("g")
        : "";
    AccessLabel.Text = $"Código: {reply?.Code ?? "—"}\n{(reply?.Status == "ACTIVE" ? "Ativado pelo administrador" : TrialEnd.Text)}";
    PreferencesEditor.ShowLicense(reply, permitted, checkingLicense, LicenseMessage.Text, lastLicenseCheck);
    if (!permitted) {
      selectionRequest++;
      operation?.Cancel();
      // A TRIAL or ACTIVE status with a non-permitted lease means the session's authorization has
      // lapsed, so the message is replaced with a reconnect hint.
      if (reply?.Status is "TRIAL" or "ACTIVE") LicenseMessage.Text = "A autorização desta sessão expirou. Conecte à internet e verifique a liberação novamente.";
      if (Player.IsActive) _ = StopPlayer();
    }
    RefreshSurface();
  }

  private async Task StopPlayer() { await Player.StopPlaybackAsync(); MarkPlaying(); }

  /// <summary>
  /// Skips the assignment when busy or closing, or when it is not newer for this code. For example,
  /// stored revision 3 with assignment 3 is skipped, while assignment 4 is applied.
  /// </summary>
  private async Task ApplyManagedSource(SourceAssignment assignment, string code) {
    if (closing || operation is not null || !lease.Permitted) return;
    if (state.ManagedCode == code && state.ManagedRevision >= assignment.Revision) return;
    // Holds `operation` for the removal so no import or episode load starts meanwhile. Only a
    // managed library is cleared; a manual one is kept, but the revision and code are still
    // recorded so the same removal is not applied twice.
    if (assignment.Removed) {
      using var removing = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
      operation = removing;
      try {
        if (state.IsManaged) {
          await StopPlayer();
          state = new();
          episodes = null;
          RebuildGroups();
          SourceLabel.Text = "Nenhuma fonte conectada";
        }
        state.ManagedCode = code;
        state.ManagedRevision = assignment.Revision;
        state.IsManaged = false;
        Save();
        PreferencesEditor.Populate(preferences, state.Source?.Name, false);
        Status.Text = "Remoção da fonte confirmada com o administrador.";
        return;
      } finally { operation = null; }
    }
    if (assignment.Source is not null) {
      // Replaces the library, dropping favorites and positions, only when the server address or
      // user differs.
      var replace = state.Source?.Address != assignment.Source.Address || state.Source?.User != assignment.Source.User;
      await Import(assignment.Source, replace, assignment, code);
    }
  }

  private void Save() {
    try { vault.Save(state); }
    catch { Status.Text = "Não foi possível salvar a biblioteca no perfil do Windows."; }
  }

  /// <summary>
  /// `episodes` takes priority over the section; favorites are matched by id.
  /// </summary>
  private IEnumerable<Entry> Items() => episodes ?? (section == "favorites"
      ? state.Catalog.Where(x => state.Favorites.Contains(x.Id))
      : state.Catalog.Where(x => x.Kind == section));

  /// <summary>
  /// Index 0 is the "all categories" entry. `updating` stops the selection change from filtering
  /// early, and `Filter` then runs once explicitly.
  /// </summary>
  private void RebuildGroups() {
    updating = true;
    Groups.ItemsSource = new[] { "Todas as categorias" }.Concat(Items().Select(x => x.Group).Distinct().Order()).ToList();
    Groups.SelectedIndex = 0;
    updating = false;
    Filter();
  }

  /// <summary>
  /// `Catalog` can be null while `InitializeComponent` raises events. The previous selection is
  /// restored by id, and row numbers are 1-based after filtering. `SelectedIndex &lt;= 0` covers
  /// both "all" (0) and no selection (-1). An empty query matches every title.
  /// </summary>
  private void Filter() {
    if (updating || Catalog is null) return;
    var selectedId = (Catalog.SelectedItem as CatalogRow)?.Entry.Id;
    var group = Groups.SelectedItem as string;
    var query = Search.Text.Trim();
    rows = [.. Items().Where(x => (Groups.SelectedIndex <= 0 || x.Group == group) && x.Title.Contains(query, StringComparison.CurrentCultureIgnoreCase))
        .Select((entry, index) => new CatalogRow(entry, index + 1) { IsPlaying = entry.Id == Player.CurrentId })];
    Catalog.ItemsSource = rows;
    Catalog.SelectedItem = rows.FirstOrDefault(x => x.Entry.Id == selectedId);
    Count.Text = $"{rows.Count:N0}";
    EmptyCatalog.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    EmptyCatalog.Text = state.Source is null ? "Conecte sua fonte para ver os canais aqui." : "Nenhum título encontrado nesta seleção.";
  }

  /// <summary>
  /// Updates the flag on the existing rows, so the list is not rebuilt when playback changes.
  /// </summary>
  private void MarkPlaying() {
    foreach (var row in rows) row.IsPlaying = row.Entry.Id == Player.CurrentId;
  }

  /// <summary>
  /// Highlights the button whose `Tag` equals `section` with the accent foreground and a different
  /// background.
  /// </summary>
  private void MarkSection() {
    foreach (var button in Navigation.Children.OfType<Button>()) {
      var active = button.Tag as string == section;
      button.Background = new SolidColorBrush(Color.FromRgb(active ? (byte)34 : (byte)22, active ? (byte)55 : (byte)31, active ? (byte)42 : (byte)26));
      button.Foreground = active ? (Brush)FindResource("Accent") : Brushes.WhiteSmoke;
    }
  }

  /// <summary>
  /// Restarting the timer on each change means a burst of keystrokes leads to one `Filter` call.
  /// </summary>
  private void Filter_Changed(object sender, TextChangedEventArgs e) {
    if (Catalog is null) return;
    searchTimer.Stop();
    searchTimer.Start();
  }
  private void Group_Changed(object sender, SelectionChangedEventArgs e) => Filter();

  /// <summary>
  /// Raising `selectionRequest` and cancelling `operation` stops an in-flight episode load from
  /// replacing the new section.
  /// </summary>
  private void Section_Click(object sender, RoutedEventArgs e) {
    selectionRequest++;
    operation?.Cancel();
    section = (string)((Button)sender).Tag;
    episodes = null;
    Heading.Text = section switch { "movie" => "Filmes", "series" => "Séries", "favorites" => "Favoritos", _ => "TV ao vivo" };
    BackButton.Visibility = Visibility.Collapsed;
    Search.Clear();
    RebuildGroups();
    MarkSection();
  }

  private void Source_Click(object sender, RoutedEventArgs e) {
    if (!lease.Permitted) { UpdateAccess(); return; }
    if (fullscreen) ToggleFullscreen();
    SourceEditor.Populate(pendingSource ?? state.Source);
    SettingsPanel.Visibility = Visibility.Visible;
    RefreshSurface();
  }

  /// <summary>
  /// Refreshing keeps favorites and positions because `replace` is false.
  /// </summary>
  private async void Refresh_Click(object sender, RoutedEventArgs e) {
    if (state.Source is null) Source_Click(sender, e);
    else await Import(state.Source, false);
  }

  /// <summary>
  /// The load runs on the thread pool with a 5-minute timeout linked to `lifetime`, and its
  /// progress messages are posted back to the UI thread. `managed` and `managedCode` are set only
  /// when an admin assignment drives the import.
  /// </summary>
  private async Task Import(Source source, bool replace, SourceAssignment? managed = null, string managedCode = "") {
    if (operation is not null || !lease.Permitted || closing) return;
    using var cts = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
    cts.CancelAfter(TimeSpan.FromMinutes(5));
    operation = cts;
    SourceEditor.SetBusy(true, "Carregando a fonte…");
    SourceButton.IsEnabled = RefreshButton.IsEnabled = false;
    CancelButton.Visibility = Visibility.Visible;
    Status.Text = "Abrindo fonte…";
    try {
      var progress = new Progress<string>(message => {
        if (closing) return;
        Status.Text = message;
        SourceEditor.SetBusy(true, message);
      });
      var incoming = await Task.Run(() => client.Load(source, progress, cts.Token), cts.Token);
      cts.Token.ThrowIfCancellationRequested();
      // The lease may have lapsed during a long load; this is treated like a cancellation, so the
      // old library stays.
      if (!lease.Permitted) throw new OperationCanceledException();
      if (incoming.Count == 0) throw new SourceException("Nenhum conteúdo compatível foi encontrado.");
      // A managed revision and code are only taken from the assignment. A manual import carries
      // the existing values forward, so an admin assignment that was already applied is not
      // applied again. A refresh of the same source keeps it managed, so a later removal still
      // clears it.
      var next = new SavedState { Source = source, Catalog = incoming, IsManaged = managed is not null || (!replace && state.IsManaged), ManagedRevision = managed?.Revision ?? state.ManagedRevision, ManagedCode = managed is not null ? managedCode : state.ManagedCode };
      if (!replace) { next.Favorites = state.Favorites; next.Positions = state.Positions; }
      // Saved before `state` is swapped, so a failed write leaves the current library untouched
      // and reaches `Friendly` as an error.
      vault.Save(next);
      // Playback stops before the swap so the player's position callback is not left on an entry
      // from the old catalog.
      await StopPlayer();
      state = next;
      episodes = null;
      pendingSource = null;
      SourceLabel.Text = source.Name;
      BackButton.Visibility = Visibility.Collapsed;
      RebuildGroups();
      PreferencesEditor.Populate(preferences, source.Name, next.IsManaged);
      SettingsPanel.Visibility = Visibility.Collapsed;
      RefreshSurface();
      Status.Text = $"Biblioteca atualizada · {incoming.Count:N0} títulos.";
    } catch (OperationCanceledException) {
      // Covers a user cancel, the timeout, a lost lease and shutdown alike.
      Status.Text = "Carregamento cancelado ou tempo limite atingido. Biblioteca anterior preservada.";
      SourceEditor.SetBusy(false, Status.Text);
    } catch (Exception ex) {
      Status.Text = Friendly(ex);
      SourceEditor.SetBusy(false, Status.Text);
    } finally {
      operation = null;
      // The busy message stays visible only if the settings panel is still open.
      SourceEditor.SetBusy(false, SettingsPanel.Visibility == Visibility.Visible ? Status.Text : "");
      SourceButton.IsEnabled = RefreshButton.IsEnabled = true;
      CancelButton.Visibility = Visibility.Collapsed;
    }
  }

  /// <summary>
  /// Order matters: the specific `HttpRequestError` cases must come before the general
  /// `HttpRequestException` case. A `SourceException` message is shown unchanged.
  /// </summary>
  private static string Friendly(Exception ex) => ex switch {
    SourceException => ex.Message,
    HttpRequestException { HttpRequestError: HttpRequestError.NameResolutionError } => "Servidor não encontrado. Confira o domínio e a conexão.",
    HttpRequestException { HttpRequestError: HttpRequestError.SecureConnectionError } => "O Windows recusou o HTTPS. Confira o endereço e o certificado do servidor.",
    HttpRequestException { HttpRequestError: HttpRequestError.ConnectionError } => "Não foi possível conectar. Confira servidor, porta e disponibilidade do provedor.",
    HttpRequestException => "O servidor interrompeu a conexão. Tente novamente.",
    JsonException => "Resposta Xtream Codes inválida. Confira a URL base, a porta e o tipo de acesso.",
    InvalidOperationException => "Resposta da fonte em formato inesperado. Confira o suporte a Xtream Codes.",
    IOException => "Não foi possível ler ou salvar os dados. Confira o arquivo e as permissões do Windows.",
    _ => "Não foi possível carregar a fonte. Confira os dados do provedor."
  };

  private void Cancel_Click(object sender, RoutedEventArgs e) => operation?.Cancel();

  private async void Play_Click(object sender, RoutedEventArgs e) {
    if (Catalog.SelectedItem is CatalogRow row) await PlayEntry(row.Entry);
  }

  /// <summary>
  /// The request number is claimed first. If the lease is not permitted, one license check runs,
  /// and the selection is dropped if another one was made meanwhile. A series loads its episode
  /// list into `episodes` instead of playing.
  /// </summary>
  private async Task PlayEntry(Entry entry) {
    var request = ++selectionRequest;
    if (!lease.Permitted) await CheckLicense();
    if (!lease.Permitted || request != selectionRequest || closing) { UpdateAccess(); return; }
    if (operation is not null) return;
    if (entry.Kind == "series" && state.Source is not null) {
      using var cts = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
      // The episode request has a 90-second timeout of its own, linked to `lifetime`.
      cts.CancelAfter(TimeSpan.FromSeconds(90));
      operation = cts;
      CancelButton.Visibility = Visibility.Visible;
      Status.Text = "Carregando episódios…";
      try {
        var found = await client.Episodes(state.Source, entry, cts.Token);
        cts.Token.ThrowIfCancellationRequested();
        // A result that arrives after a newer selection or a lost lease is discarded without
        // changing the view.
        if (!lease.Permitted || request != selectionRequest) return;
        episodes = found;
        Heading.Text = entry.Title;
        BackButton.Visibility = Visibility.Visible;
        Search.Clear();
        RebuildGroups();
        Status.Text = found.Count == 0 ? "Nenhum episódio disponível." : "Escolha um episódio.";
      } catch (OperationCanceledException) { Status.Text = "Carregamento de episódios cancelado."; }
      catch (Exception ex) { Status.Text = Friendly(ex); }
      finally { operation = null; CancelButton.Visibility = Visibility.Collapsed; }
      return;
    }
    // Selecting the entry that is already playing does nothing.
    if (Player.CurrentId == entry.Id) return;
    try {
      var library = state;
      // `library` captures the state used at start. After an import swaps `state`, positions still
      // go into the old object but are no longer saved.
      var play = Player.PlayAsync(entry, state.Positions.GetValueOrDefault(entry.Id), position => {
        library.Positions[entry.Id] = position;
        if (ReferenceEquals(library, state)) Save();
      });
      MarkPlaying();
      await play;
      if (!lease.Permitted) { UpdateAccess(); return; }
      if (request == selectionRequest) { MarkPlaying(); Status.Text = "Assistindo · " + entry.Title; }
    }
    catch { Status.Text = "Não foi possível iniciar o vídeo. Confira a fonte e os arquivos do aplicativo."; }
  }

  /// <summary>
  /// Steps from the selected row, or from the playing entry, through the visible rows in the given
  /// direction (-1 or 1); `null` means there is no channel to move to.
  /// </summary>
  private async Task ChangeChannel(int direction) {
    if (SettingsPanel.Visibility == Visibility.Visible || LicenseGate.Visibility == Visibility.Visible) return;
    var current = (Catalog.SelectedItem as CatalogRow)?.Entry.Id ?? Player.CurrentId;
    var next = PlaybackPolicy.NextChannel(rows.Select(x => x.Entry), current, direction);
    if (next is null) {
      Status.Text = "Selecione TV ao vivo para navegar pelos canais.";
      return;
    }
    var row = rows.First(x => x.Entry.Id == next.Id);
    Catalog.SelectedItem = row;
    Catalog.ScrollIntoView(row);
    await PlayEntry(next);
  }

  /// <summary>
  /// Finds the list item under the click, so clicks on empty list space do nothing.
  /// </summary>
  private async void Catalog_Click(object sender, MouseButtonEventArgs e) {
    if (e.OriginalSource is DependencyObject source && ItemsControl.ContainerFromElement(Catalog, source) is ListBoxItem { DataContext: CatalogRow row })
      await PlayEntry(row.Entry);
  }

  private async void Catalog_KeyDown(object sender, KeyEventArgs e) {
    if (e.Key == Key.Enter && Catalog.SelectedItem is CatalogRow row) { e.Handled = true; await PlayEntry(row.Entry); }
  }

  /// <summary>
  /// Reads nothing from its event arguments, which is why `Favorite_Click` can call it with
  /// `null!`.
  /// </summary>
  private void Catalog_SelectionChanged(object sender, SelectionChangedEventArgs e) => FavoriteButton.Content = Catalog.SelectedItem is CatalogRow row && state.Favorites.Contains(row.Entry.Id) ? "★ Favorito" : "☆ Favoritar";

  private void Favorite_Click(object sender, RoutedEventArgs e) {
    // Episodes cannot be favorited. When `Add` returns false the id was already present, so the
    // click removes it.
    if (Catalog.SelectedItem is not CatalogRow row || row.Entry.Kind == "episode") return;
    if (!state.Favorites.Add(row.Entry.Id)) state.Favorites.Remove(row.Entry.Id);
    Save();
    Catalog_SelectionChanged(sender, null!);
    // In the favorites view the list is filtered again so an unfavorited entry disappears.
    if (section == "favorites") Filter();
  }

  /// <summary>
  /// Leaves the episode list and returns to the series section.
  /// </summary>
  private void Back_Click(object sender, RoutedEventArgs e) {
    selectionRequest++;
    operation?.Cancel();
    episodes = null;
    section = "series";
    Heading.Text = "Séries";
    BackButton.Visibility = Visibility.Collapsed;
    Search.Clear();
    RebuildGroups();
    MarkSection();
  }

  /// <summary>
  /// Removal waits for any running operation and needs a connected source; it only opens the
  /// confirmation panel.
  /// </summary>
  private void Remove_Click(object sender, RoutedEventArgs e) {
    if (operation is not null || state.Source is null) return;
    ConfirmationPanel.Visibility = Visibility.Visible;
    RefreshSurface();
  }
  private void CancelRemove_Click(object sender, RoutedEventArgs e) {
    ConfirmationPanel.Visibility = Visibility.Collapsed;
    RefreshSurface();
  }
  /// <summary>
  /// The managed revision and code are kept so an admin assignment already applied is not applied
  /// again; favorites and positions are dropped.
  /// </summary>
  private async void ConfirmRemove_Click(object sender, RoutedEventArgs e) {
    if (operation is not null) return;
    selectionRequest++;
    await StopPlayer();
    state = new() { ManagedRevision = state.ManagedRevision, ManagedCode = state.ManagedCode };
    episodes = null;
    pendingSource = null;
    Save();
    SourceLabel.Text = "Nenhuma fonte conectada";
    RebuildGroups();
    ConfirmationPanel.Visibility = SettingsPanel.Visibility = Visibility.Collapsed;
    RefreshSurface();
    Status.Text = "Fonte removida.";
  }

  /// <summary>
  /// Saves the window state and library width before hiding the chrome; leaving fullscreen restores
  /// them with a 260 px minimum width, a 16 px splitter and a 20 px margin.
  /// </summary>
  private void ToggleFullscreen() {
    if (!fullscreen) {
      previousState = WindowState;
      previousLibraryWidth = LibraryColumn.Width;
      LibraryColumn.MinWidth = 0;
      LibraryColumn.Width = new(0);
      SplitColumn.Width = new(0);
      Library.Visibility = LibrarySplitter.Visibility = Footer.Visibility = Header.Visibility = Visibility.Collapsed;
      Root.Margin = new(0);
      WindowStyle = WindowStyle.None;
      WindowState = WindowState.Maximized;
    } else {
      LibraryColumn.Width = previousLibraryWidth;
      LibraryColumn.MinWidth = 260;
      SplitColumn.Width = new(16);
      Library.Visibility = LibrarySplitter.Visibility = Footer.Visibility = Header.Visibility = Visibility.Visible;
      Root.Margin = new(20);
      WindowStyle = WindowStyle.SingleBorderWindow;
      WindowState = previousState;
    }
    fullscreen = !fullscreen;
  }

  /// <summary>
  /// Escape closes the topmost overlay in this order: preferences, remove confirmation, source
  /// settings, then fullscreen. It never closes the license gate.
  /// </summary>
  private async void Window_KeyDown(object sender, KeyEventArgs e) {
    if (e.Key == Key.Escape) {
      if (PreferencesPanel.Visibility == Visibility.Visible) PreferencesPanel.Visibility = Visibility.Collapsed;
      else if (ConfirmationPanel.Visibility == Visibility.Visible) ConfirmationPanel.Visibility = Visibility.Collapsed;
      else if (SettingsPanel.Visibility == Visibility.Visible) SettingsPanel.Visibility = Visibility.Collapsed;
      else if (fullscreen) ToggleFullscreen();
      RefreshSurface();
      e.Handled = true;
      return;
    }
    // While an overlay is open, no other shortcut runs.
    if (LicenseGate.Visibility == Visibility.Visible || SettingsPanel.Visibility == Visibility.Visible || ConfirmationPanel.Visibility == Visibility.Visible || PreferencesPanel.Visibility == Visibility.Visible) return;
    if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control) {
      if (fullscreen) ToggleFullscreen();
      Search.Focus();
      Search.SelectAll();
      e.Handled = true;
      return;
    }
    // Text boxes, password boxes and combo boxes keep their own keys.
    if (e.OriginalSource is TextBoxBase or PasswordBox || e.Source is ComboBox) return;
    if (e.Key == Key.F11) { ToggleFullscreen(); e.Handled = true; }
    else if (e.Key is Key.PageUp or Key.PageDown) { e.Handled = true; await ChangeChannel(e.Key == Key.PageUp ? -1 : 1); }
    else if (e.Key == Key.Space && e.Source is not ButtonBase) { Player.TogglePause(); e.Handled = true; }
  }
}
