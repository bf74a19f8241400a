/*
 * Models one pending connect decision for a UI that binds through property-change notifications.
 * It holds which candidate device type to connect for a given circuit, drawing and entity, or
 * whether to skip the connection. Setting SelectedDeviceTypeId raises notifications for itself and
 * for the three properties derived from it, so bound views refresh them together. ConnectionKey
 * supplies the value identity that tells these decisions apart.
 */
using System.ComponentModel;

namespace SytaRa.Circuits
{
    public sealed class ConnectChoiceRequest : INotifyPropertyChanged
    {
        /// <summary>
        /// Guid.Empty leaves SelectedCandidate null unless some candidate really has that id.
        /// </summary>
        private Guid selectedDeviceTypeId = Guid.Empty;
        private bool doNotConnect;

        public ConnectionKey Key { get; init; }
        public string DeviceLabel { get; init; } = string.Empty;
        public string CircuitLabel { get; init; } = string.Empty;
        public IReadOnlyList<ConnectCandidate> Candidates { get; init; } = Array.Empty<ConnectCandidate>();

        public Guid SelectedDeviceTypeId
        {
            get => selectedDeviceTypeId;
            set
            {
                if (selectedDeviceTypeId != value)
                {
                    selectedDeviceTypeId = value;
                    OnPropertyChanged(nameof(SelectedDeviceTypeId));
                    OnPropertyChanged(nameof(SelectedCandidate));
                    OnPropertyChanged(nameof(ConnectingLabel));
                    OnPropertyChanged(nameof(SelectedTypeName));
                }
            }
        }

        /// <summary>
        /// Takes the first matching candidate, so duplicate ids resolve to the earliest row; the
        /// result is null when no row matches or Candidates is null.
        /// </summary>
        public ConnectCandidate? SelectedCandidate => Candidates?.FirstOrDefault(c => c.DeviceTypeId == SelectedDeviceTypeId);
        /// <summary>
        /// Example: a selected candidate with an assembly configuration and PartNo "X" yields "X".
        /// With no configuration or a blank PartNo, the label falls back to DeviceLabel.
        /// </summary>
        public string ConnectingLabel => SelectedCandidate is { AssemblyConfigurationId: not null } candidate && !string.IsNullOrWhiteSpace(candidate.PartNo)
            ? candidate.PartNo
            : DeviceLabel;
        public string SelectedTypeName => SelectedCandidate?.TypeName ?? string.Empty;

        public bool DoNotConnect
        {
            get => doNotConnect;
            set
            {
                if (doNotConnect != value)
                {
                    doNotConnect = value;
                    OnPropertyChanged(nameof(DoNotConnect));
                }
            }
        }

        /// <summary>
        /// There is a choice only with two or more candidates; zero or one leaves nothing to pick.
        /// </summary>
        public bool HasChoice => Candidates != null && Candidates.Count(c => true) > 1;

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public readonly struct ConnectionKey : IEquatable<ConnectionKey>
    {
        public ConnectionKey(Guid circuitId, Guid drawingId, string? entityHandle)
        {
            CircuitId = circuitId;
            DrawingId = drawingId;
            // A null handle becomes an empty string, so null and empty handles compare equal and
            // hash the same.
            EntityHandle = entityHandle ?? string.Empty;
        }

        public Guid CircuitId { get; }
        public Guid DrawingId { get; }
        public string EntityHandle { get; }

        /// <summary>
        /// Handles compare ordinally, so a difference in case alone makes the keys distinct.
        /// </summary>
        public bool Equals(ConnectionKey other)
        {
            return CircuitId == other.CircuitId
                && DrawingId == other.DrawingId
                && string.Equals(EntityHandle, other.EntityHandle, StringComparison.Ordinal);
        }

        public override bool Equals(object? obj)
        {
            return obj is ConnectionKey other && Equals(other);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(CircuitId, DrawingId, EntityHandle);
        }
    }
}
