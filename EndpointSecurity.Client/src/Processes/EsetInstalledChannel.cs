/*
 * Wraps a single unbounded bool channel and exposes its writer and reader, so one component can
 * post values that another awaits.
 */
using System.Threading.Channels;
using EndpointSecurity.Client.Interface;

namespace EndpointSecurity.Client.Processes;

internal class EsetInstalledChannel : IEsetInstalledChannel
{
    private Channel<bool> _channel = Channel.CreateUnbounded<bool>();
    
    public ChannelWriter<bool> Writer => _channel.Writer;

    public ChannelReader<bool> Reader => _channel.Reader;
    
}
