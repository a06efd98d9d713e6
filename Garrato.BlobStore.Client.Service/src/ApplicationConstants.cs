/// <summary>
/// Shared constants: a batch size of 256 and a '/' root path character.
/// </summary>
public static class ApplicationConstants
{
  public const int BatchSize = 256;
  public const char RootPath = '/';
}
