using System.IO;
using System.Text;

namespace HL7MllpTool.Services
{
    /// <summary>
    /// Liest einen vollständigen MLLP-Frame aus einem TCP-Stream.
    /// Der Reader ist bewusst zustandsbehaftet, weil ein Frame mit einem einzelnen Byte beginnt, mit zwei Bytes endet und gepuffert gelesen wird.
    /// </summary>
    public sealed class MllpFrameReader
    {
        /// <summary>
        /// Start block, end block and carriage return that make up the MLLP envelope SB payload EB
        /// CR.
        /// </summary>
        private const byte SB = 0x0B;
        private const byte EB = 0x1C;
        private const byte CR = 0x0D;
        private readonly Stream _stream;
        private readonly Encoding _encoding;
        private const int BufferSize = 8192;
        private const int MaxFrameBytes = 10 * 1024 * 1024;
        private readonly byte[] _readBuffer = new byte[BufferSize];
        private int _bufferOffset;
        private int _bufferCount;

        /// <summary>
        /// Initialisiert den MLLP-Reader mit dem zu lesenden Datenstrom und der erwarteten Zeichenkodierung.
        /// </summary>
        public MllpFrameReader(Stream stream, Encoding encoding)
        {
            _stream = stream ?? throw new ArgumentNullException(nameof(stream));
            _encoding = encoding ?? throw new ArgumentNullException(nameof(encoding));
        }

        /// <summary>
        /// Liest den Inhalt eines vollständigen MLLP-Frames und dekodiert die Bytes anhand des konfigurierten Encodings zu Text.
        /// Die MLLP-Steuerzeichen sind nicht Bestandteil des zurückgegebenen HL7-Textes.
        /// </summary>
        /// <param name="cancellationToken">Abbruchsignal für den asynchronen Empfang.</param>
        /// <returns>Der HL7-Inhalt des empfangenen Frames oder null, wenn die Verbindung ohne begonnenen Frame geschlossen wurde.</returns>
        public async Task<string?> ReadFrameAsync(CancellationToken cancellationToken)
        {
            var payloadBytes = await ReadPayloadBytesAsync(cancellationToken).ConfigureAwait(false);
            return payloadBytes == null ? null : _encoding.GetString(payloadBytes);
        }

        /// <summary>
        /// Liest einen empfangenen MLLP-Frame komplett als Rohbytes ein.
        /// Der HL7-Inhalt wird dabei nicht dekodiert, damit binäre Nutzdaten verlustfrei weiterverarbeitet werden können.
        /// </summary>
        /// <param name="cancellationToken">Abbruchsignal für den asynchronen Empfang.</param>
        /// <returns>Der komplette MLLP-Frame inklusive Startbyte, Endbytes und Rohinhalt oder null bei sauberem Verbindungsende.</returns>
        public async Task<byte[]?> ReadFrameBytesAsync(CancellationToken cancellationToken)
        {
            var payloadBytes = await ReadPayloadBytesAsync(cancellationToken).ConfigureAwait(false);
            if (payloadBytes == null)
            {
                return null;
            }

            // The start byte and the two end bytes are added around the payload, e.g. a 5-byte
            // payload gives an 8-byte frame.
            var frame = new byte[payloadBytes.Length + 3];
            frame[0] = SB;
            Buffer.BlockCopy(payloadBytes, 0, frame, 1, payloadBytes.Length);
            frame[frame.Length - 2] = EB;
            frame[frame.Length - 1] = CR;
            return frame;
        }

        /// <summary>
        /// Dekodiert den HL7-Textinhalt aus einem vollständigen MLLP-Frame anhand des konfigurierten Encodings.
        /// </summary>
        /// <param name="frame">Der komplette MLLP-Frame inklusive Start- und Endzeichen.</param>
        /// <returns>Der enthaltene HL7-Text ohne MLLP-Steuerzeichen.</returns>
        public string DecodePayloadFromFrame(byte[] frame)
        {
            if (frame == null || frame.Length < 3)
            {
                throw new InvalidDataException("Der MLLP-Frame ist leer oder unvollständig.");
            }

            if (frame[0] != SB || frame[frame.Length - 2] != EB || frame[frame.Length - 1] != CR)
            {
                throw new InvalidDataException("Der MLLP-Frame besitzt ungültige Start- oder Endzeichen.");
            }

            // The three control bytes are excluded. The shortest valid frame of 3 bytes therefore
            // decodes to an empty string.
            return _encoding.GetString(frame, 1, frame.Length - 3);
        }

        /// <summary>
        /// Interner Reader für die MLLP-Zustandsmaschine. Gültige Frames bestehen immer aus Start-, Nutz- und End-Bytes.
        /// </summary>
        private async Task<byte[]?> ReadPayloadBytesAsync(CancellationToken cancellationToken)
        {
            using var payload = new MemoryStream();
            var started = false;

            while (true)
            {
                var value = await ReadByteAsync(cancellationToken).ConfigureAwait(false);
                if (value < 0)
                {
                    // Null means a clean close and is returned only when the stream ends before
                    // any start byte was seen. Stray bytes before that point have already been
                    // discarded.
                    if (!started && payload.Length == 0)
                    {
                        return null;
                    }

                    throw new EndOfStreamException("Die TCP-Verbindung wurde während eines MLLP-Frames beendet.");
                }

                // Bis zum ersten Start-Byte werden Bytes ausserhalb eines Frames ignoriert.
                if (!started)
                {
                    // Once a start byte has been seen, a further start byte inside the frame is
                    // not special and is stored as payload.
                    if (value == SB)
                    {
                        started = true;
                    }

                    continue;
                }

                if (value == EB)
                {
                    // If the stream ends right after the end byte, this returns -1, which also
                    // fails the CR check. A connection that closes at that point is therefore
                    // reported as invalid data rather than as end of stream.
                    var terminator = await ReadByteAsync(cancellationToken).ConfigureAwait(false);
                    if (terminator != CR)
                    {
                        throw new InvalidDataException("Ungültiges MLLP-Ende: nach FS (0x1C) wird CR (0x0D) erwartet.");
                    }

                    return payload.ToArray();
                }

                payload.WriteByte((byte)value);
                // The size check runs after the byte has been appended, so a payload of exactly
                // MaxFrameBytes (10,485,760 bytes) is accepted and the next byte aborts the frame.
                if (payload.Length > MaxFrameBytes)
                {
                    // Integer division turns the limit into a whole number of MB, giving 10 for
                    // the current constant.
                    throw new InvalidDataException($"Der MLLP-Frame überschreitet die maximale Größe von {MaxFrameBytes / 1024 / 1024} MB.");
                }
            }
        }

        private async Task<int> ReadByteAsync(CancellationToken cancellationToken)
        {
            if (_bufferOffset >= _bufferCount)
            {
                // A zero-byte read signals that the peer closed the connection. It is mapped to -1
                // so callers can tell it apart from any byte value 0–255.
                _bufferCount = await _stream.ReadAsync(_readBuffer, 0, _readBuffer.Length, cancellationToken).ConfigureAwait(false);
                _bufferOffset = 0;
                if (_bufferCount == 0)
                {
                    return -1;
                }
            }

            // The read buffer outlives a single frame, so bytes received after one frame's closing
            // CR stay buffered and are consumed by the next call instead of being lost.
            return _readBuffer[_bufferOffset++];
        }
    }
}
