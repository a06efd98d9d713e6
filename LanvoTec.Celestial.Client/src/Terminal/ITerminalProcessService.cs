namespace LanvoTec.Celestial.Client.Terminal;

/// <summary>
/// The terminal process of a remote session.
/// </summary>
public interface ITerminalProcessService
{
}
