/*
 * Wraps one Agent as a grid row: the machine name is fixed at construction as the row's identity,
 * and ApplyFrom refreshes every other displayed field in place through the inherited Set. Site and
 * device name are set only through SetLocation, so a later ApplyFrom leaves them untouched.
 * IsOnline is computed from the heartbeat each time ApplyFrom runs.
 */
using System;
using MARS.Models;

namespace MARS.UI
{
    /// <summary>
    /// ViewModel-обёртка над <see cref="Agent"/> для DataGrid: свойства нотифицируют
    /// изменения, чтобы строка менялась на месте, не пересоздавая элемент.
    /// </summary>
    public sealed class AgentRow : Observable
    {
        private string? _userName;
        private string? _os;
        private string? _rustDeskId;
        private DateTime? _lastHeartbeatAt;
        private bool _isOnline;
        /// <summary>
        /// Assigned by the ApplyFrom call in the constructor before any reader sees the row; null!
        /// only covers the gap before that call.
        /// </summary>
        private string _rights = null!;
        private string _version = null!;
        private bool _hasAdminRights;
        private string? _site;
        private string? _deviceName;

        public AgentRow(Agent source)
        {
            // A null machine name becomes an empty string, so the row key is never null.
            MachineName = source.MachineName ?? "";
            ApplyFrom(source);
        }

        /// <summary>Имя машины — идентификатор строки, не меняется (по нему идёт поиск).</summary>
        public string MachineName { get; }

        public string? UserName
        {
            get => _userName;
            set => Set(ref _userName, value);
        }

        public string? Os
        {
            get => _os;
            set => Set(ref _os, value);
        }

        public string? RustDeskId
        {
            get => _rustDeskId;
            set => Set(ref _rustDeskId, value);
        }

        public DateTime? LastHeartbeatAt
        {
            get => _lastHeartbeatAt;
            set => Set(ref _lastHeartbeatAt, value);
        }

        public bool IsOnline
        {
            get => _isOnline;
            set => Set(ref _isOnline, value);
        }

        public string Rights
        {
            get => _rights;
            set => Set(ref _rights, value);
        }

        public string Version
        {
            get => _version;
            set => Set(ref _version, value);
        }

        public bool HasAdminRights
        {
            get => _hasAdminRights;
            set => Set(ref _hasAdminRights, value);
        }

        public string? Site
        {
            get => _site;
            set => Set(ref _site, value);
        }

        public string? DeviceName
        {
            get => _deviceName;
            set => Set(ref _deviceName, value);
        }

        /// <summary>
        /// Location is kept apart from ApplyFrom, so applying a fresh Agent record does not reset
        /// the site or device name.
        /// </summary>
        public void SetLocation(string? site, string? deviceName)
        {
            Site = site;
            DeviceName = deviceName;
        }

        /// <summary>Перезаписывает изменяемые поля из свежей записи агента.</summary>
        public void ApplyFrom(Agent source)
        {
            UserName = source.UserName;
            Os = source.Os;
            RustDeskId = source.RustDeskId;
            // Blank or whitespace-only rights and version are shown as a dash instead of an empty
            // cell.
            Rights = string.IsNullOrWhiteSpace(source.Rights) ? "—" : source.Rights;
            Version = string.IsNullOrWhiteSpace(source.Version) ? "—" : source.Version;
            HasAdminRights = source.HasAdminRights;
            LastHeartbeatAt = source.LastHeartbeatAt;
            // This is a snapshot. The row stays online after its heartbeat ages past a minute
            // until ApplyFrom is called again.
            IsOnline = IsRecent(source);
        }

        /// <summary>На связи — агент отметился за последнюю минуту.</summary>
        internal static bool IsRecent(Agent source) => source.LastHeartbeatAt is { } last
                       && last >= DateTime.UtcNow.AddSeconds(-60);
    }
}
