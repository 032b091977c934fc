/*
 * Backup page view that turns its buttons into command strings raised through Requested, and lets
 * the host read the passwords, the checked categories and the row selection. The host fills the
 * grid through Inventory for a fresh scan or through Opened for an existing backup manifest, and
 * both refresh the issues panel. Running work is reported through Observe or Status, and
 * ForgetSecrets clears both password boxes.
 */
using System.Windows.Controls;
using DalvaRo.Core;

namespace DalvaRo.Desktop;

public partial class BackupView : UserControl
{
    public BackupView() { InitializeComponent(); }
    public event Action<string>? Requested;
    public string Secret => Password.Password;
    public string Confirmation => ConfirmPassword.Password;
    /// <summary>
    /// Rebuilt on each read from the six category checkboxes; a box whose IsChecked is false or
    /// null leaves its category out, so with no ticks the set is empty.
    /// </summary>
    public IReadOnlySet<BackupCategory> Categories => new[]{(Contacts, BackupCategory.Contacts),(Calendars, BackupCategory.Calendars),(Apps, BackupCategory.Apps),(Notes, BackupCategory.Notes),(Documents, BackupCategory.Documents),(Recordings, BackupCategory.CallRecordings)}.Where(pair=>pair.Item1.IsChecked==true).Select(pair=>pair.Item2).ToHashSet();
    /// <summary>
    /// True while either password box holds text or any grid row is selected.
    /// </summary>
    public bool BlocksAutomaticUpdate => Password.Password.Length != 0 || ConfirmPassword.Password.Length != 0 || FilesGrid.SelectedItems.Count != 0;

    /// <summary>
    /// Uses the selected rows when there are any, otherwise every supplied item, then keeps only
    /// checked categories; for example three selected rows with only Contacts ticked return just
    /// the selected contacts, and with nothing ticked the result is empty.
    /// </summary>
    public IReadOnlyList<BackupItem> Selected(IReadOnlyList<BackupItem> items) =>
        (FilesGrid.SelectedItems.Count > 0 ? FilesGrid.SelectedItems.OfType<BackupItem>() : items)
        .Where(item => Categories.Contains(item.Category)).ToArray();
    public void Inventory(IReadOnlyList<BackupItem> items, IReadOnlyList<string> warnings)
    {
        FilesGrid.ItemsSource = items;
        InventoryLabel.Text = $"{items.Count:N0} available files · {MediaTypes.SizeLabel(items.Sum(item => item.Size))}. Check categories or select rows.";
        ShowIssues(warnings.Select(warning => new BackupIssue("Scan coverage", warning)).ToArray());
    }
    public void Opened(BackupManifest manifest)
    {
        FilesGrid.ItemsSource = manifest.Files;
        InventoryLabel.Text = $"{manifest.Status} · {manifest.CreatedAt.ToLocalTime():g} · {manifest.Device.Model} · {manifest.Files.Count:N0} verified files · {manifest.Issues.Count:N0} issues";
        ShowIssues(manifest.Issues);
    }
    private void ShowIssues(IReadOnlyList<BackupIssue> issues)
    {
        IssuesGrid.ItemsSource = issues;
        IssuesPanel.Visibility = issues.Count > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    }
    public void Observe(BackupObservation observation)
    {
        Activity.Text = observation.Message;
        // Percent done, e.g. 25 of 200 gives 12.5; a zero Total shows 0 rather than dividing by
        // zero.
        Progress.Value = observation.Total > 0 ? observation.Completed * 100.0 / observation.Total : 0;
        Detail.Text = $"{observation.Completed:N0} of {observation.Total:N0}" + (observation.TotalBytes > 0 ? " · current file " + MediaTypes.SizeLabel(observation.Bytes) + " / " + MediaTypes.SizeLabel(observation.TotalBytes) : "");
    }
    public void Status(string message, string detail = "") { Activity.Text = message; Detail.Text = detail; }
    public void ForgetSecrets()
    {
        Password.Clear();
        ConfirmPassword.Clear();
    }
    /// <summary>
    /// The host matches these exact strings to choose an action.
    /// </summary>
    private void Scan_Click(object sender, System.Windows.RoutedEventArgs e) => Requested?.Invoke("scan");
    private void Create_Click(object sender, System.Windows.RoutedEventArgs e) => Requested?.Invoke("create");
    private void Open_Click(object sender, System.Windows.RoutedEventArgs e) => Requested?.Invoke("open");
    private void Verify_Click(object sender, System.Windows.RoutedEventArgs e) => Requested?.Invoke("verify");
    private void RestorePc_Click(object sender, System.Windows.RoutedEventArgs e) => Requested?.Invoke("restore-pc");
    private void RestorePhone_Click(object sender, System.Windows.RoutedEventArgs e) => Requested?.Invoke("restore-phone");
    private void SendHelper_Click(object sender, System.Windows.RoutedEventArgs e) => Requested?.Invoke("helper");
    private void Help_Click(object sender, System.Windows.RoutedEventArgs e) => Requested?.Invoke("help");
}
