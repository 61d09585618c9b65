/*
 * Shared device contract: the statuses a device moves through, event arguments pairing the
 * previous and new status, and an interface with a settable name, the current status, its change
 * event, connect, disconnect and disposal.
 */
using System;

namespace GenLib.Periphery {

    public enum PeripheryDeviceStatus {
        Disconnected,
        Connected,
        Disconnecting,
        ErrorOccured
    }

    public class StatusChangedEventArgs : EventArgs {
        public readonly PeripheryDeviceStatus OldStatus;
        public readonly PeripheryDeviceStatus NewStatus;

        public StatusChangedEventArgs(PeripheryDeviceStatus oldStatus, PeripheryDeviceStatus newStatus) {
            OldStatus = oldStatus;
            NewStatus = newStatus;
        }
    }

    public interface IPeripheryDevice : IDisposable {
        string Name { get; set; }
        PeripheryDeviceStatus Status { get; }
        event EventHandler<StatusChangedEventArgs> StatusChanged;
        void Connect();
        void Disconnect();
    }
}
