/*
 * Keeps the machine and display awake for the object's lifetime: the field initializer sets
 * continuous system and display requirements, and Dispose restores the saved requirement bits.
 */
using System.Runtime.InteropServices;

namespace DalvaRo.Desktop;

public sealed class ComputerAwakeScope : IDisposable
{
    [DllImport("kernel32.dll")]
    static extern uint SetThreadExecutionState(uint flags);
    readonly uint previous = SetThreadExecutionState(
        0x80000000 | 0x00000001 | 0x00000003);
    public void Dispose()
    {
        // A zero return means the initial call failed, so there is nothing to restore.
        if (previous != 0) SetThreadExecutionState(0x80000000 | previous & 0x00000003);
    }
}
