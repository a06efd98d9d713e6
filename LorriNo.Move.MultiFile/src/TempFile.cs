using System;
using System.IO;

namespace LorriNo.Move.MultiFile;

/// <summary>
/// Helper class for containing a filestream to a temporary file that needs to someway get removed when it leaves scope.
/// </summary>
public class TempFile : IDisposable
{
    private const string TempFileExtension = ".garrato";
    private string _tempFileName;
    private FileStream _tempFileStream;

    /// <summary>
    /// Creates a new TempFile 
    /// 
    /// The lifetime of the underlying file on disk is the same as this object. When this object is Disposed of in any way 
    /// the underlying filestream is disposed.
    /// </summary>
    /// <param name="tempFileDirectory"></param>
    public TempFile(string tempFileDirectory)
    {
        // A GUID in N format gives 32 hex digits, so names do not collide in a shared directory.
        var file = $"{Guid.NewGuid().ToString("N")}{TempFileExtension}";
        
        _tempFileName = Path.Combine(tempFileDirectory, file);
        _tempFileStream = new FileStream(_tempFileName, FileMode.OpenOrCreate);
    }

    /// <summary>
    /// Gets the FileStream from the underlying File
    /// </summary>
    /// <returns></returns>
    public Stream GetTempFileStream()
    {
        return _tempFileStream;
    }

    ~TempFile()
    {
        Dispose(false);
    }

    /// <summary>
    /// Disposes this object and the underlying FileStream
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
    }

    /// <summary>
    /// Fields are nulled after cleanup, so repeat calls do nothing.
    /// </summary>
    public void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Only explicit disposal suppresses the finalizer.
            GC.SuppressFinalize(this);
        }

        if (_tempFileStream != null)
        {
            // The stream is closed before deleting, since an open handle can block deletion.
            _tempFileStream.Dispose();
            _tempFileStream = null;
        }

        if (_tempFileName != null)
        {
            // Delete failures are swallowed, so Dispose does not throw for them.
            try
            {
                File.Delete(_tempFileName);
            }
            catch
            {
            }

            _tempFileName = null;
        }
    }
}
