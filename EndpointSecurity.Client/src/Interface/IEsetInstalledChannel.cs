using System.Threading.Channels;

namespace EndpointSecurity.Client.Interface;

/// <summary>
/// The channel carries bool values, so receiving a value and the value itself are both signals to
/// the reader.
/// </summary>
public interface IEsetInstalledChannel
{
    /// <summary>
    /// The <see cref="ChannelWriter{T}"/> of the producing side of the progress event channel.
    /// </summary>
    ChannelWriter<bool> Writer { get; }

    /// <summary>
    /// The <see cref="ChannelReader{T}"/> of the consuming side of the progress event channel.
    /// </summary>
    ChannelReader<bool> Reader { get; }
}
