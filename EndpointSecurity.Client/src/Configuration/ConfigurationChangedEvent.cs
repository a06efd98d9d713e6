/*
 * MediatR notification that carries a full proxy configuration by inheriting all its settings and
 * value equality.
 */
using EndpointSecurity.Client.Config;
using MediatR;

namespace EndpointSecurity.Client.Configuration;

public class ConfigurationChangedEvent : ProxyConfiguration, INotification;
