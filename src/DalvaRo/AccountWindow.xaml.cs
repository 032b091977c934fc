/*
 * Account screen that signs a user in with an emailed code, refreshes licence state, opens billing
 * pages and deactivates, all through a shared LicenseClient. Every network action runs through
 * Work, which sets a busy flag, shows progress, turns failures into messages and finally redraws
 * with Update. Update reads the client's state and sets panels and buttons; it runs at
 * construction, every minute from a timer, and whenever the client raises Changed. The challenge
 * field links sending a code to verifying it. Closing stops the timer, cancels pending calls and
 * unsubscribes.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using DalvaRo.Licensing;

namespace DalvaRo.Desktop;

public partial class AccountWindow : Window
{
    private readonly LicenseClient client;
    /// <summary>
    /// Cancelled when the window closes; the cancellation catch in Work tells a closed window from
    /// a timeout by checking this token.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Set by a successful code request and cleared after a successful verification; Verify_Click
    /// does nothing while it is null.
    /// </summary>
    private string? challenge;
    /// <summary>
    /// While true, further Work calls are dropped and action buttons are disabled.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Redraws once a minute so time-based access text stays current even when the client raises no
    /// event.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer countdown = new()
    {
        Interval = TimeSpan.FromMinutes(1)
    };

    public AccountWindow(LicenseClient client)
    {
        InitializeComponent();
        this.client = client;
        // Keeps a 32 px margin inside the work area, e.g. a 900 px tall layout on a 768 px work
        // area becomes 736 px.
        Width = Math.Min(Width, SystemParameters.WorkArea.Width - 32);
        Height = Math.Min(Height, SystemParameters.WorkArea.Height - 32);
        client.Changed += Client_Changed;
        Update();
        countdown.Tick += (_, _) => Update();
        countdown.Start();
        // Refreshes on open only when there is something to check: a signed-in account or a
        // recorded installation.
        Loaded += async (_, _) =>
        {
            if (client.SignedIn || client.HasInstallationHistory)
            {
                await Work(client.RefreshAsync);
            }
        };
    }

    /// <summary>
    /// Changed may be raised off the UI thread, so the redraw is queued on the dispatcher.
    /// </summary>
    private void Client_Changed(object? sender, EventArgs e) => Dispatcher.BeginInvoke(Update);

    private void Update()
    {
        var state = client.State;
        var signedIn = client.SignedIn;
        SignInPanel.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
        SignedInPanel.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        EmailLabel.Text = state.Email;
        var access = AccessPresentation.Create(
            state,
            client.EffectiveNow,
            client.CanUseDeviceMedia,
            client.AccessExpiresAt?.ToUnixTimeMilliseconds());
        AccessTitle.Text = access.Title;
        AccessDetail.Text = access.Detail;
        SendCodeButton.IsEnabled = VerifyButton.IsEnabled = !busy;
        RefreshButton.IsEnabled = !busy && signedIn;
        // The billing portal needs an existing billing record, so a status of "none" keeps Manage
        // disabled.
        ManageButton.IsEnabled = !busy && signedIn && state.CheckoutAvailable && state.BillingStatus != "none";
        MonthlyButton.IsEnabled = AnnualButton.IsEnabled = !busy && state.CheckoutAvailable;
        DeactivateButton.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        DeactivateButton.IsEnabled = !busy;
    }

    private async Task Work(Func<CancellationToken, Task> work)
    {
        // Overlapping requests are dropped rather than queued, e.g. a second click while one is
        // running.
        if (busy)
        {
            return;
        }

        busy = true;
        Update();
        MessageText.Text = "Connecting securely…";
        try
        {
            await work(lifetime.Token);
            MessageText.Text = client.SignedIn
                ? client.State.CheckoutAvailable
                    ? "Your account is up to date."
                    : "Your account is up to date. Subscriptions are currently unavailable; please try again later."
                : challenge is not null
                    ? "Check your inbox for the six-digit sign-in code."
                    : $"Installation checked. {AccessPresentation.Create(client.State, client.EffectiveNow, client.CanUseDeviceMedia).Detail}";
        }
        catch (CommerceException exception) when (exception.Code == "transfer_required")
        {
            // The challenge stays set, so ticking the box and verifying again sends the consent
            // with the same challenge.
            TransferConsent.Visibility = Visibility.Visible;
            MessageText.Text = "This account is active on another PC. To move it here, tick the confirmation and enter the email code again.";
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
            // Window closed while waiting; there is no live UI to update.
        }
        catch (TaskCanceledException)
        {
            // Reached only for cancellations not caused by closing, since the filtered catch above
            // takes those first.
            MessageText.Text = "The connection timed out. Check your internet connection and try again.";
        }
        catch (Exception exception) when (
            exception is InvalidDataException or JsonException)
        {
            MessageText.Text = "The account service response could not be verified. Please try again later.";
        }
        catch (Exception exception)
            when (exception is IOException or HttpRequestException
                      or InvalidOperationException or ArgumentException
                      or System.ComponentModel.Win32Exception)
        {
            // Network failures get a fixed hint; the other listed exceptions show their own
            // message.
            MessageText.Text = exception is HttpRequestException
                ? "Couldn’t reach the account service. Check your internet connection and try again."
                : exception.Message;
        }
        finally
        {
            // Runs after every outcome, so the buttons are never left disabled.
            busy = false;
            Update();
        }
    }

    private async void SendCode_Click(object sender, RoutedEventArgs e) => await Work(async ct =>
    {
        challenge = (await client.RequestCodeAsync(EmailBox.Text.Trim(), ct)).Challenge;
        CodePanel.Visibility = Visibility.Visible;
        CodeBox.Focus();
    });

    private async void Verify_Click(object sender, RoutedEventArgs e)
    {
        if (challenge is null)
        {
            return;
        }

        // The code is read and the box cleared before the request, so a failed attempt must be
        // typed again.
        var code = CodeBox.Text.Trim();
        CodeBox.Clear();
        await Work(async ct =>
        {
            await client.VerifyCodeAsync(
                challenge,
                code,
                TransferConsent.IsChecked == true,
                ct);
            // Reset only after success; after a failure the challenge remains for another try.
            challenge = null;
            CodePanel.Visibility = Visibility.Collapsed;
            TransferConsent.Visibility = Visibility.Collapsed;
        });
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await Work(client.RefreshAsync);

    private async void Monthly_Click(object sender, RoutedEventArgs e)
        => await OpenBilling(false, "month");
    private async void Annual_Click(object sender, RoutedEventArgs e)
        => await OpenBilling(false, "year");

    private async void Manage_Click(object sender, RoutedEventArgs e)
        => await OpenBilling(true, "year");

    private async Task OpenBilling(bool portal, string interval)
    {
        // Billing links need a verified account, so signed-out users are sent to the email box
        // instead.
        if (!client.SignedIn)
        {
            MessageText.Text = "Verify your email below to subscribe or recover an existing subscription. Your installation trial keeps its original expiry.";
            EmailBox.Focus();
            return;
        }

        await Work(async ct =>
        {
            var url = await client.BillingUrlAsync(portal, interval, ct);
            // Shell execution opens the address in the default browser.
            Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true });
        });
    }

    private async void Deactivate_Click(object sender, RoutedEventArgs e)
        => await Work(client.DeactivateAsync);

    private void Code_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Without the busy check, Enter during a request would clear the typed code while Work
        // drops the attempt.
        if (e.Key == System.Windows.Input.Key.Enter && !busy)
        {
            Verify_Click(sender, e);
            e.Handled = true;
        }
    }

    private void Done_Click(object sender, RoutedEventArgs e) => Close();

    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        countdown.Stop();
        // Cancelling ends pending requests; unsubscribing stops the client from calling back into
        // the closed window.
        lifetime.Cancel();
        client.Changed -= Client_Changed;
    }
}
