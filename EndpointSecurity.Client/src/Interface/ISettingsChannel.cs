using System.Threading.Channels;

namespace EndpointSecurity.Client.Interface;

/// <summary>
/// Carries whole ProxyConfiguration values from the writer to the reader.
/// </summary>
public interface ISettingsChannel
{
    /// <summary>
    /// The <see cref="ChannelWriter{T}"/> of the producing side of the progress event channel.
    /// </summary>
    ChannelWriter<EndpointSecurity.Client.Config.ProxyConfiguration> Writer { get; }

    /// <summary>
    /// The <see cref="ChannelReader{T}"/> of the consuming side of the progress event channel.
    /// </summary>
    ChannelReader<EndpointSecurity.Client.Config.ProxyConfiguration> Reader { get; }
}
