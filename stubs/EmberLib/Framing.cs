// Stand-in for the framing layer of the Ember+ library (not served by any package registry).
// A package is: 0xFE, kind (0 data, 1 keep-alive request, 2 keep-alive response), slot id,
// flags (0x80 first, 0x40 last package of a message), payload length (2 bytes, big-endian), payload.
using System;
using System.Collections.Generic;
using BerLib;
using EmberLib.Framing;

namespace EmberLib.Framing
{
    /// <summary>
    /// Frames here carry a length prefix and no checksum. The S101 framing that Ember+ uses is
    /// different: it ends each frame with 0xFF, escapes payload bytes from 0xF8 upwards and checks
    /// a CRC-16, so this reader and GlowOutput neither read nor write real S101 streams.
    /// </summary>
    public abstract class FramingReader : IDisposable
    {
        internal const byte Start = 0xFE, Data = 0, KeepAliveRequest = 1, KeepAliveResponse = 2;
        internal const byte FirstPackage = 0x80, LastPackage = 0x40;
        internal const int HeaderLength = 6;

        public class FramingErrorArgs : EventArgs
        {
            public FramingErrorArgs(string message)
            {
                Message = message;
            }

            public string Message { get; }
        }

        public class KeepAliveRequestReceivedArgs : EventArgs
        {
            public KeepAliveRequestReceivedArgs(byte[] response)
            {
                Response = response;
            }

            public byte[] Response { get; }
            public int ResponseLength => Response.Length;
        }

        private readonly List<byte> _buffer = new List<byte>();
        private readonly EventHandler<KeepAliveRequestReceivedArgs> _keepAliveRequestReceived;

        protected FramingReader(EventHandler<KeepAliveRequestReceivedArgs> keepAliveRequestReceived)
        {
            _keepAliveRequestReceived = keepAliveRequestReceived;
        }

        public event EventHandler<FramingErrorArgs> FramingError;

        /// <summary>Takes bytes as they arrive; whole packages are handed on, bad ones dropped.</summary>
        public void ReadBytes(byte[] buffer, int index, int count)
        {
            for (int i = index; i < index + count; i++)
                _buffer.Add(buffer[i]);

            while (_buffer.Count > 0)
            {
                if (_buffer[0] != Start || (_buffer.Count > 1 && _buffer[1] > KeepAliveResponse))
                {
                    _buffer.Clear();
                    FramingError?.Invoke(this, new FramingErrorArgs("Invalid package header"));
                    return;
                }
                if (_buffer.Count < HeaderLength)
                    return;
                int length = (_buffer[4] << 8) | _buffer[5];
                if (_buffer.Count < HeaderLength + length)
                    return;

                byte kind = _buffer[1], slot = _buffer[2], flags = _buffer[3];
                var payload = _buffer.GetRange(HeaderLength, length);
                _buffer.RemoveRange(0, HeaderLength + length);

                if (kind == KeepAliveRequest)
                    _keepAliveRequestReceived?.Invoke(this, new KeepAliveRequestReceivedArgs(
                        new byte[] { Start, KeepAliveResponse, slot, FirstPackage | LastPackage, 0, 0 }));
                else if (kind == Data)
                    OnPackage(payload, (flags & FirstPackage) != 0, (flags & LastPackage) != 0);
            }
        }

        protected abstract void OnPackage(List<byte> payload, bool first, bool last);

        public virtual void Dispose()
        {
            _buffer.Clear();
        }
    }
}

namespace EmberLib.Glow.Framing
{
    /// <summary>Collects encoded bytes and hands them on as framed packages of at most maxPackageLength.</summary>
    public class GlowOutput : IBerOutput
    {
        public class PackageReadyArgs : EventArgs
        {
            public PackageReadyArgs(byte[] framedPackage)
            {
                FramedPackage = framedPackage;
            }

            public byte[] FramedPackage { get; }
            public int FramedPackageLength => FramedPackage.Length;
        }

        private readonly List<byte> _payload = new List<byte>();
        private readonly int _maxPayload;
        private readonly byte _slotId;
        private readonly EventHandler<PackageReadyArgs> _packageReady;
        private bool _first = true;

        public GlowOutput(int maxPackageLength, int slotId, EventHandler<PackageReadyArgs> packageReady)
        {
            _maxPayload = Math.Min(maxPackageLength - FramingReader.HeaderLength, 0xFFFF);
            if (_maxPayload < 1)
                throw new ArgumentOutOfRangeException(nameof(maxPackageLength));
            _slotId = (byte)slotId;
            _packageReady = packageReady;
        }

        public void WriteByte(byte value)
        {
            if (_payload.Count == _maxPayload)
                Send(false);
            _payload.Add(value);
        }

        /// <summary>Sends what is left as the message's last package.</summary>
        public void Finish() => Send(true);

        private void Send(bool last)
        {
            var package = new List<byte>
            {
                FramingReader.Start, FramingReader.Data, _slotId,
                (byte)((_first ? FramingReader.FirstPackage : 0) | (last ? FramingReader.LastPackage : 0)),
                (byte)(_payload.Count >> 8), (byte)_payload.Count,
            };
            package.AddRange(_payload);
            _payload.Clear();
            _first = false;
            _packageReady?.Invoke(this, new PackageReadyArgs(package.ToArray()));
        }
    }

    /// <summary>Reassembles packages into messages and decodes each into a Glow tree.</summary>
    public class GlowReader : FramingReader
    {
        public class ErrorArgs : EventArgs
        {
            public ErrorArgs(int errorCode, string message)
            {
                ErrorCode = errorCode;
                Message = message;
            }

            public int ErrorCode { get; }
            public string Message { get; }
        }

        private readonly EventHandler<AsyncDomReader.RootReadyArgs> _rootReady;
        private List<byte> _message;

        public GlowReader(EventHandler<AsyncDomReader.RootReadyArgs> rootReady,
                          EventHandler<KeepAliveRequestReceivedArgs> keepAliveRequestReceived)
            : base(keepAliveRequestReceived)
        {
            _rootReady = rootReady;
        }

        public event EventHandler<ErrorArgs> Error;

        protected override void OnPackage(List<byte> payload, bool first, bool last)
        {
            if (first)
                _message = new List<byte>();
            if (_message == null)
            {
                Error?.Invoke(this, new ErrorArgs(1, "Package received outside of a message"));
                return;
            }
            _message.AddRange(payload);
            if (!last)
                return;

            var message = _message;
            _message = null;
            EmberNode root;
            try
            {
                root = EmberNode.Decode(new EmberReader(new BerMemoryInput(message)), new GlowApplicationInterface());
            }
            catch (BerException exception)
            {
                Error?.Invoke(this, new ErrorArgs(2, exception.Message));
                return;
            }
            _rootReady?.Invoke(this, new AsyncDomReader.RootReadyArgs(root));
        }

        public override void Dispose()
        {
            _message = null;
            base.Dispose();
        }
    }
}
