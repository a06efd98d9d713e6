using System;
using System.Collections.Generic;
using System.IO;

namespace LorriNo.Move.MultiFile;

/// <summary>
/// This is a basic class for wrapping a collection of files. 
/// 
/// The underlying interface returns an enumerable of streams in lieu of a return value of ICollection<Stream> or 
/// ICollection<Stream> such that each stream can be consumed by implementing classes.
/// </summary>
/// Implements IDisposable such that each stream added to the MultiFile can be disposed when the MultiFile itself is done
public class MultiFile : IDisposable
{
    /// <summary>
    /// When built by MultiFileBuilder, this is the builder's own list, so clearing the builder
    /// empties it too.
    /// </summary>
    public IEnumerable<Stream> Files;

    private bool disposedValue;

    /// <summary>
    /// Runs once: it disposes every stream when disposing is true, then drops Files, so later calls
    /// do nothing.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!disposedValue)
        {
            if (disposing)
            {
                foreach (var file in Files)
                {
                    file.Dispose();
                }
            }
            Files = null;

            disposedValue = true;
        }
    }

    public void Dispose()
    {
        // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
        Dispose(disposing: true);
    }
}
