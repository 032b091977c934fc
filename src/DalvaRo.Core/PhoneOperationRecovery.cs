/*
 * Retries a phone read or a full scan when the failure counts as the device becoming unavailable,
 * but only if the storage implements the matching recovery interface. Other exceptions, or
 * storages without that interface, propagate unchanged. Each path allows two recoveries: attempt 0
 * fails, recovery, attempt 1 fails, recovery, attempt 2 fails, then it throws. A recovery that
 * returns false ends the loop at once.
 */
namespace DalvaRo.Core;

public static class PhoneReadRecovery
{
    public static async Task<T> RunAsync<T>(IPhoneStorage phone,Func<Task<T>> read,Action<int>? recovering,CancellationToken ct)
    { int attempt=0;while(true)
        {
            // Cancellation is checked again before every retry.
            ct.ThrowIfCancellationRequested();
            try{return await read();}
            catch(Exception ex)when(PhoneUnavailableException.IsUnavailable(ex)&&phone is IPhoneConnectionRecovery recovery)
            { if(attempt>=2)throw new PhoneUnavailableException("The Windows USB session could not stay available after two recovery attempts. Saved progress is preserved. Reconnect the phone to continue.",ex);
                // The callback receives the 1-based recovery number before reopening begins.
                recovering?.Invoke(attempt+1);if(!await recovery.RecoverAsync(ct))throw new PhoneUnavailableException("The Windows USB driver stopped responding and the same phone could not be reopened. Reconnect USB to continue from saved progress.",ex);
            }
            attempt++;
        }
    }
}
public static class PhoneScanRecovery
{
    public static async Task<ScanResult> ScanAsync(IPhoneStorage phone,Action<int>? recovering,CancellationToken ct)
    {
        int attempt=0;while(true)
        {
            ct.ThrowIfCancellationRequested();
            try{return await phone.ScanAsync(ct);}
            catch(Exception ex)when(PhoneUnavailableException.IsUnavailable(ex)&&phone is IPhoneInventoryRecovery recovery)
            {
                if(attempt>=2)throw new PhoneUnavailableException("The USB scan could not finish after two recovery attempts. Saved copies are preserved. Reconnect the phone and choose Continue.",ex);
                // Reopening must succeed before the full scan is restarted from the beginning.
                recovering?.Invoke(attempt+1);if(!await recovery.ReopenForScanAsync(ct))throw new PhoneUnavailableException("The same Samsung phone could not be reopened. Saved copies are preserved. Reconnect USB and choose Continue.",ex);
            }
            attempt++;
        }
    }
}
