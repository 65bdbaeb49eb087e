using System;
using System.Globalization;
using System.IO;
using System.Windows;
using BraleVo.Models;
using BraleVo.Services;

namespace BraleVo;

/// <summary>
/// The launcher's one window: shows and writes the client's settings.json
/// through <see cref="ClientSettings"/>.
/// </summary>
internal sealed partial class MainWindow : Window
{
    /// <summary>The launcher's managed content pack, beside the launcher.</summary>
    private static readonly string PackRoot = Path.Combine(AppContext.BaseDirectory, "pack");

    public MainWindow() => InitializeComponent();

    /// <summary>Fills the fields from the settings.json beside the client executable.</summary>
    private void OnLoad(object sender, RoutedEventArgs e)
    {
        var clientExe = ClientExeBox.Text.Trim();
        // An empty path would read settings.json from the working folder instead.
        if (clientExe.Length == 0) return;
        var snapshot = ClientSettings.TryRead(clientExe);
        if (snapshot is null)
        {
            StatusText.Text = "No readable " + ClientSettings.PathFor(clientExe);
            return;
        }

        HostBox.Text = snapshot.Ip;
        PortBox.Text = snapshot.Port.ToString(CultureInfo.InvariantCulture);
        GameFolderBox.Text = snapshot.UoDirectory ?? "";
        VersionBox.Text = snapshot.ClientVersion ?? "";
        StatusText.Text = string.IsNullOrEmpty(snapshot.LastServerName)
            ? "Settings loaded."
            : "Settings loaded; last server: " + snapshot.LastServerName;
    }

    /// <summary>Checks the fields and writes them into the client's settings.json.</summary>
    private void OnSave(object sender, RoutedEventArgs e)
    {
        var clientExe = ClientExeBox.Text.Trim();
        if (clientExe.Length == 0)
        {
            StatusText.Text = "Enter the client executable's path.";
        }
        else if (!ClientSettings.IsConnectableHost(HostBox.Text))
        {
            StatusText.Text = "The server host is not a valid name or address.";
        }
        else if (!int.TryParse(PortBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var port))
        {
            StatusText.Text = "The port must be a number.";
        }
        else if (!ClientSettings.IsVersionText(VersionBox.Text))
        {
            StatusText.Text = "The client version must look like 7.0.15 or 7.0.15a.";
        }
        else
        {
            try
            {
                ClientSettings.Apply(
                    clientExe, new ShardEntry(HostBox.Text, port), GameFolderBox.Text, PackRoot, VersionBox.Text);
                StatusText.Text = "Saved " + ClientSettings.PathFor(clientExe);
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException)
            {
                StatusText.Text = ex.Message;
            }
        }
    }
}
