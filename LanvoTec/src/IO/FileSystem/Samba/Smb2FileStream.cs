using SMBLibrary;
using SMBLibrary.Client;
using System;
using System.IO;

namespace LanvoTec.IO.FileSystem.Samba
{
    // A forward-only stream over an open file on the share; disposing it closes the file.
    sealed class Smb2FileStream : Stream
    {
        readonly ISMBFileStore _fileStore;
        readonly object _handle;
        readonly bool _canRead;
        readonly bool _canWrite;
        long _position;
        bool _closed;

        public Smb2FileStream(ISMBFileStore fileStore, object handle, bool canRead, bool canWrite)
        {
            _fileStore = fileStore;
            _handle = handle;
            _canRead = canRead;
            _canWrite = canWrite;
        }

        public override bool CanRead => _canRead;
        public override bool CanWrite => _canWrite;
        public override bool CanSeek => false;

        public override long Length
        {
            get
            {
                var status = _fileStore.GetFileInformation(out var information, _handle, FileInformationClass.FileStandardInformation);
                Samba2Exception.ThrowIfFailed(status, "Could not read the file length");
                return ((FileStandardInformation)information).EndOfFile;
            }
        }

        public override long Position
        {
            get => _position;
            set => throw new NotSupportedException();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            var status = _fileStore.ReadFile(out var data, _handle, _position, (int)Math.Min(count, _fileStore.MaxReadSize));
            if (status == NTStatus.STATUS_END_OF_FILE)
                return 0;

            Samba2Exception.ThrowIfFailed(status, "Could not read the file");
            Array.Copy(data, 0, buffer, offset, data.Length);
            _position += data.Length;
            return data.Length;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                var chunk = new byte[(int)Math.Min(count, _fileStore.MaxWriteSize)];
                Array.Copy(buffer, offset, chunk, 0, chunk.Length);
                var status = _fileStore.WriteFile(out var written, _handle, _position, chunk);
                Samba2Exception.ThrowIfFailed(status, "Could not write the file");
                _position += written;
                offset += written;
                count -= written;
            }
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing && !_closed)
            {
                _closed = true;
                _fileStore.CloseFile(_handle);
            }

            base.Dispose(disposing);
        }
    }
}
