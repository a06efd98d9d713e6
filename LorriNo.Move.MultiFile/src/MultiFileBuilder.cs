using System;
using System.Collections.Generic;
using System.IO;

namespace LorriNo.Move.MultiFile;

/// <summary>
/// This class is responsible for building a MultiFile container from a series of byte arrays, which can then be
/// compressed & encoded using the MultiFileBuilder.
/// </summary>
internal class MultiFileBuilder
{
    /// <summary>
    /// Shared with every MultiFile returned by Build, not copied.
    /// </summary>
    private readonly List<Stream> _files;

    public MultiFileBuilder()
    {
        _files = new List<Stream>();
    }

    public MultiFileBuilder(int capacity)
    {
        // Zero is allowed and gives an empty starting list.
        if (capacity < 0) throw new ArgumentOutOfRangeException(nameof(capacity), capacity, "Value out of range");
        _files = new List<Stream>(capacity);
    }

    /// <summary>
    /// Add a single byte array to the list. This function will throw an exception of the parameter value is null.
    /// </summary>
    /// <param name="file"></param>
    /// <exception cref="ArgumentNullException"></exception>
    /// <exception cref="ArgumentOutOfRangeException"></exception>
    [Obsolete("This call has been obsoleted by the Add(Stream stream) function")]
    public void Add(byte[] file)
    {
        if (file == null)
        {
            throw new ArgumentNullException(nameof(file), "Cannot add null values");
        }
        if (file.Length < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(file), file.Length, "File length cannot be negative");
        }
        // The bytes are copied into a stream sized to the array.
        var memoryStream = new MemoryStream(file.Length);
        memoryStream.Write(file, 0, file.Length);
        // Rewind so readers start at the first byte rather than at the end of the written data.
        memoryStream.Seek(0, SeekOrigin.Begin);

        Add(memoryStream);
    }

    /// <summary>
    /// Add a stream to the list of streams. This function will throw an exception if the parameter value is null.
    /// </summary>
    /// <param name="stream"></param>
    /// <exception cref="ArgumentNullException"></exception>
    /// <exception cref="ArgumentOutOfRangeException"></exception>
    public void Add(Stream stream)
    {
        if (stream == null)
        {
            throw new ArgumentNullException(nameof(stream), "Cannot add null values");
        }
        _files.Add(stream);
    }

    /// <summary>
    /// Add all streams in a IEnumerable list of Streams
    /// </summary>
    /// <param name="streams"></param>
    /// <exception cref="ArgumentNullException"></exception>
    public void Add(IEnumerable<Stream> streams)
    {
        if (streams == null)
        {
            throw new ArgumentNullException(nameof(streams), "Cannot add null values");
        }

        // A null element throws after earlier elements were already added.
        foreach (var stream in streams)
        {
            Add(stream);
        }
    }

    /// <summary>
    /// Add a collection of byte arrays to the list
    /// </summary>
    /// <param name="files"></param>
    /// <exception cref="ArgumentNullException"></exception>
    /// <exception cref="ArgumentOutOfRangeException"></exception>
    [Obsolete("This call is obsoleted by the Add(IEnumerable<Stream> streams) function")]
    public void Add(IEnumerable<byte[]> files)
    {
        // Each array goes through Add(byte[]), so a null one throws after earlier ones were added.
        foreach (var file in files)
        {
            Add(file);
        }
    }

    /// <summary>
    /// Clear the internal list of arrays
    /// </summary>
    public void Clear(bool ignoreDispose = false)
    {
        // Streams are disposed unless ignoreDispose is set. The list is emptied either way, which
        // also empties any MultiFile already built.
        if (!ignoreDispose)
        {
            _files.ForEach(stream => stream.Dispose());
        }
        _files.Clear();
    }

    /// <summary>
    /// Builds a MultiFile instance from the added byte arrays to the container.
    /// </summary>
    /// <returns></returns>
    public MultiFile Build()
    {
        // Hands over the live list, so later Add or Clear calls change this MultiFile.
        return new MultiFile {Files = _files};
    }
}
