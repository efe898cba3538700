/*
 * Form for one catalog source of three kinds, selected by Type index: 0 Xtream server, 1 M3U URL,
 * 2 local M3U file. Populate loads an existing source, and Type_Changed adapts the visible fields
 * and label. Connect_Click validates and normalizes the input before raising Submitted. The host
 * reports progress or errors back through SetBusy.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Microsoft.Win32;

namespace Peldera.Windows;

public partial class SourcePane : UserControl
{
    public event Action<Source>? Submitted;
    public event Action? Dismissed;

    public SourcePane() { InitializeComponent(); }

    public void Populate(Source? source)
    {
        // Error is cleared even for a null source; the other fields keep whatever they held.
        Error.Text = "";
        if (source is null) return;
        // Any type other than "xtream" or "m3u" selects the file option.
        Type.SelectedIndex = source.Type == "xtream" ? 0 : source.Type == "m3u" ? 1 : 2;
        SourceName.Text = source.Name;
        Address.Text = source.Address;
        Username.Text = source.User;
        Password.Password = source.Password;
        // Both password boxes get the value, so either visibility state shows it.
        VisiblePassword.Text = source.Password;
    }

    public void SetBusy(bool busy, string message = "")
    {
        ConnectButton.IsEnabled = !busy;
        Type.IsEnabled = !busy;
        Error.Text = message;
    }

    void Type_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Guards against the handler running during InitializeComponent, before the named elements
        // exist.
        if (Credentials is null) return;
        Credentials.Visibility = Type.SelectedIndex == 0 ? Visibility.Visible : Visibility.Collapsed;
        FileHint.Visibility = Type.SelectedIndex == 2 ? Visibility.Visible : Visibility.Collapsed;
        AddressLabel.Text = Type.SelectedIndex switch { 0 => "Servidor (https://servidor:porta)", 1 => "URL da playlist M3U", _ => "Caminho completo do arquivo M3U" };
    }

    void File_Drop(object sender, DragEventArgs e)
    {
        // Drops are ignored while busy, which SetBusy signals by disabling ConnectButton.
        if (!ConnectButton.IsEnabled || !e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        var files = (string[])e.Data.GetData(DataFormats.FileDrop)!;
        // A drop of several files is ignored and left unhandled.
        if (files.Length == 1)
        {
            Type.SelectedIndex = 2;
            Address.Text = files[0];
            e.Handled = true;
        }
    }

    void ShowPassword_Changed(object sender, RoutedEventArgs e)
    {
        var visible = ShowPassword.IsChecked == true;
        // Copies the text from the box being hidden into the one being shown, so the latest typed
        // password is kept.
        if (visible) VisiblePassword.Text = Password.Password; else Password.Password = VisiblePassword.Text;
        VisiblePassword.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        Password.Visibility = visible ? Visibility.Collapsed : Visibility.Visible;
    }

    void Close_Click(object sender, RoutedEventArgs e) => Dismissed?.Invoke();

    void Connect_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // A SourceException raised anywhere in this block shows its message in Error, and
            // Submitted is not raised.
            if (string.IsNullOrWhiteSpace(SourceName.Text)) throw new SourceException("Dê um nome à fonte.");
            var type = Type.SelectedIndex == 0 ? "xtream" : Type.SelectedIndex == 1 ? "m3u" : "file";
            // A file path is trimmed of whitespace and then quotes, so "\"C:\\lista.m3u\"" becomes
            // C:\lista.m3u.
            var address = type == "xtream" ? CatalogClient.BaseAddress(Address.Text) : type == "m3u" ? CatalogClient.HttpUri(Address.Text).AbsoluteUri : Address.Text.Trim().Trim('"');
            // The password is read from whichever box is visible, since the hidden one may be
            // stale.
            var password = ShowPassword.IsChecked == true ? VisiblePassword.Text : Password.Password;
            if (type == "file" && !File.Exists(address)) throw new SourceException("Informe o caminho de um arquivo existente.");
            // Username and password are required only for Xtream sources.
            if (type == "xtream" && (string.IsNullOrWhiteSpace(Username.Text) || password.Length == 0)) throw new SourceException("Informe usuário e senha.");
            Error.Text = "";
            Submitted?.Invoke(new Source(SourceName.Text.Trim(), type, address, Username.Text.Trim(), password));
        }
        catch (SourceException ex) { Error.Text = ex.Message; }
    }
}
