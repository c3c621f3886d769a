/*
 * Holds one firewall rule as a bindable object, with every setter going through SetField from
 * ObservableObject so bound views see edits. The class validates nothing: ports and remote address
 * are free text, null means unset, and nothing ties Protocol to whether ports apply.
 */
using System;

namespace Quarivio.Models
{
    public class FirewallRule : ObservableObject
    {
        #region Backing Fields

        /// <summary>
        /// Id and name stay null until assigned, despite their non-nullable types.
        /// </summary>
        private string _id;
        private string _name;
        private string? _description;
        /// <summary>
        /// A new rule takes each enum's zero member until set: Allow, Inbound and Any.
        /// </summary>
        private FirewallAction _action;
        private FirewallDirection _direction;
        private FirewallProtocol _protocol;
        /// <summary>
        /// Ports are kept as strings, so whatever text the rule source uses passes through
        /// unparsed.
        /// </summary>
        private string? _localPort;
        private string? _remotePort;
        private string? _remoteAddress;
        private string? _applicationPath;
        private bool _isEnabled;
        /// <summary>
        /// CreatedAt is DateTime.MinValue until assigned.
        /// </summary>
        private DateTime _createdAt;

        #endregion

        #region Properties

        public string Id
        {
            get => _id;
            set => SetField(ref _id, value);
        }

        public string Name
        {
            get => _name;
            set => SetField(ref _name, value);
        }

        public string? Description
        {
            get => _description;
            set => SetField(ref _description, value);
        }

        public FirewallAction Action
        {
            get => _action;
            set => SetField(ref _action, value);
        }

        public FirewallDirection Direction
        {
            get => _direction;
            set => SetField(ref _direction, value);
        }

        public FirewallProtocol Protocol
        {
            get => _protocol;
            set => SetField(ref _protocol, value);
        }

        public string? LocalPort
        {
            get => _localPort;
            set => SetField(ref _localPort, value);
        }

        public string? RemotePort
        {
            get => _remotePort;
            set => SetField(ref _remotePort, value);
        }

        public string? RemoteAddress
        {
            get => _remoteAddress;
            set => SetField(ref _remoteAddress, value);
        }

        public string? ApplicationPath
        {
            get => _applicationPath;
            set => SetField(ref _applicationPath, value);
        }

        public bool IsEnabled
        {
            get => _isEnabled;
            set => SetField(ref _isEnabled, value);
        }

        public DateTime CreatedAt
        {
            get => _createdAt;
            set => SetField(ref _createdAt, value);
        }

        #endregion
    }
}
