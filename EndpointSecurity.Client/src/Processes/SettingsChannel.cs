/*
 * Wraps one unbounded in-memory channel of ProxyConfiguration and exposes its writer and reader,
 * so one component can hand settings to another. Writes never wait for space.
 */
using System.Threading.Channels;
using EndpointSecurity.Client.Config;
using EndpointSecurity.Client.Interface;

namespace EndpointSecurity.Client.Processes;

internal class SettingsChannel : ISettingsChannel
{
    private readonly Channel<ProxyConfiguration> _channel = Channel.CreateUnbounded<ProxyConfiguration>();

    public ChannelWriter<ProxyConfiguration> Writer => _channel.Writer;
    public ChannelReader<ProxyConfiguration> Reader => _channel.Reader;
}
