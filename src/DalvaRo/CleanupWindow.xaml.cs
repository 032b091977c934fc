using System.Windows;
using System.Windows.Controls;
using DalvaRo.Core;

namespace DalvaRo.Desktop;

public partial class CleanupWindow : Window
{
    private readonly string phrase;

    public string Confirmation => ConfirmationBox.Text;

    public CleanupWindow(ArchiveSession session)
    {
        InitializeComponent();
        var candidates = session.CleanupCandidates.ToList();
        // The typed confirmation must equal this exactly, case included, for example REMOVE 12
        // when twelve files are listed.
        phrase = $"REMOVE {candidates.Count}";
        SummaryText.Text = $"{candidates.Count:N0} verified files · {MediaTypes.SizeLabel(candidates.Sum(entry => entry.File.Size))} · {session.Device.DisplayName}\nOnly the exact files below will be removed from your device.";
        RemovalList.ItemsSource = candidates;
        ConfirmationLabel.Text = "To approve permanent removal, type " + phrase;
    }

    private void Confirmation_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The null check covers the handler running before RemoveButton has been assigned during
        // InitializeComponent.
        if (RemoveButton is not null) RemoveButton.IsEnabled = ConfirmationBox.Text == phrase;
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        // Checked again on click, so the dialog returns true only when the phrase matches.
        if (ConfirmationBox.Text == phrase) DialogResult = true;
    }
}
