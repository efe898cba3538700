/*
 * Settings panel that shows the preferences, license state and update status its host pushes in.
 * It does not act on user actions itself; it raises them as events. Populate fills the controls
 * while the populating flag is set, so only user edits raise BufferChanged and AutomaticChanged.
 * ShowLicense and ShowUpdate can be called repeatedly to refresh their sections.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Peldera.Windows;

public partial class PreferencesPane : UserControl
{
    /// <summary>
    /// True only inside Populate, so change handlers fired by programmatic assignments raise no
    /// events.
    /// </summary>
    bool populating;
    bool managed;
    public event Action? Dismissed, EditSourceRequested, VerifyRequested, CheckRequested, DownloadRequested, ApplyRequested;
    public event Action<int>? BufferChanged;
    public event Action<bool>? AutomaticChanged;

    public PreferencesPane() { InitializeComponent(); VersionText.Text = "CyvaVio para Windows · " + AppInfo.VersionName; }

    public void Populate(UserPreferences preferences, string? source, bool isManaged = false)
    {
        populating = true;
        BufferChoice.ItemsSource = UserPreferences.BufferChoices;
        BufferChoice.SelectedItem = preferences.BufferSeconds;
        Automatic.IsChecked = preferences.AutomaticUpdates;
        managed = isManaged;
        SourceName.Text = (source ?? "Nenhuma fonte conectada") + (managed ? " · enviada pelo administrador" : "");
        SavedMessage.Text = "";
        populating = false;
    }

    public void ShowLicense(LicenseReply? reply, bool permitted, bool checking, string message, DateTimeOffset? lastCheck)
    {
        // TRIAL gives two texts depending on permitted; a null reply or an unlisted status falls
        // through to the waiting text.
        LicenseState.Text = reply?.Status switch { "ACTIVE" => "Licença ativada", "TRIAL" when permitted => "Teste gratuito ativo", "TRIAL" => "Acesso precisa de verificação", "EXPIRED" => "Teste encerrado", "BLOCKED" => "Acesso bloqueado", _ => "Aguardando verificação" };
        LicenseDescription.Text = message;
        Code.Text = reply?.Code ?? "Aguardando conexão…";
        // The lifted comparison is false when reply is null, so the true branch always has a
        // reply. A TrialEndsAt of 0 also shows the server-side message.
        LicenseDates.Text = reply?.TrialEndsAt > 0 ? "Fim do teste: " + DateTimeOffset.FromUnixTimeSeconds(reply.TrialEndsAt).ToLocalTime().ToString("g") : "O prazo do teste é informado pelo servidor.";
        if (reply?.Status == "ACTIVE") LicenseDates.Text += "\nAtivado pelo administrador, sem vencimento definido.";
        LastCheck.Text = lastCheck is null ? "Ainda não houve confirmação nesta sessão." : "Última verificação: " + lastCheck.Value.ToLocalTime().ToString("g");
        // Verification is disabled during a check, copying needs a reply, and editing the source
        // needs permitted.
        VerifyLicenseButton.IsEnabled = !checking;
        CopyCodeButton.IsEnabled = reply is not null;
        EditSourceButton.IsEnabled = permitted;
    }

    public void ShowUpdate(string status, bool busy = false, bool canDownload = false, bool ready = false, string notes = "", int? progress = null)
    {
        UpdateStatus.Text = status;
        CheckButton.IsEnabled = !busy;
        // Busy hides both buttons whatever canDownload or ready say.
        DownloadButton.Visibility = canDownload && !busy ? Visibility.Visible : Visibility.Collapsed;
        ApplyButton.Visibility = ready && !busy ? Visibility.Visible : Visibility.Collapsed;
        ReleaseNotes.Text = notes;
        // A null progress hides the bar without resetting it, so the bar keeps its last value
        // until the next non-null call.
        DownloadProgress.Visibility = progress is null ? Visibility.Collapsed : Visibility.Visible;
        if (progress is not null) DownloadProgress.Value = progress.Value;
    }

    void Close_Click(object sender, RoutedEventArgs e) => Dismissed?.Invoke();
    void EditSource_Click(object sender, RoutedEventArgs e) => EditSourceRequested?.Invoke();
    void Verify_Click(object sender, RoutedEventArgs e) => VerifyRequested?.Invoke();
    void Check_Click(object sender, RoutedEventArgs e) => CheckRequested?.Invoke();
    void Download_Click(object sender, RoutedEventArgs e) => DownloadRequested?.Invoke();
    void Apply_Click(object sender, RoutedEventArgs e) => ApplyRequested?.Invoke();
    /// <summary>
    /// If the clipboard call throws, the description is replaced with a hint to copy by hand.
    /// </summary>
    void CopyCode_Click(object sender, RoutedEventArgs e) { try { Clipboard.SetText(Code.Text); } catch { LicenseDescription.Text = "Não foi possível copiar. Selecione o código e use Ctrl+C."; } }
    /// <summary>
    /// Only int selections made outside Populate are reported, together with a confirmation such as
    /// "… salvo: 10 segundos.".
    /// </summary>
    void Buffer_Changed(object sender, SelectionChangedEventArgs e) { if (!populating && BufferChoice.SelectedItem is int seconds) { BufferChanged?.Invoke(seconds); SavedMessage.Text = "Carregamento antecipado salvo: " + seconds + " segundos."; } }
    /// <summary>
    /// An indeterminate checkbox (null) is reported as false.
    /// </summary>
    void Automatic_Changed(object sender, RoutedEventArgs e) { if (!populating) AutomaticChanged?.Invoke(Automatic.IsChecked == true); }
}
