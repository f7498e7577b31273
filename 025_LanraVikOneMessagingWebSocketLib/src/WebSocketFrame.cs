/*
 * Reads and writes single WebSocket frames using the standard header layout: a two-byte header, an
 * optional 2- or 8-byte big-endian extended length, an optional 4-byte masking key, then the
 * payload. ReadFrame parses a frame from a stream in that same wire order and unmasks the payload.
 * CreateFrame builds an outgoing frame, and ToBytes or ToStream serialize it, applying the mask as
 * they write. ActualPayloadLength ties the two length fields together for both directions.
 */
using System;
using System.IO;
using System.Text;

namespace LanraVik.One.Messaging.WebSocketLib;

public class WebSocketFrame
{
    public bool FinalFrame { get; private set; }
    public bool RSV1set { get; private set; }
    public bool RSV2set { get; private set; }
    public bool RSV3set { get; private set; }
    public byte OpCodeByte { get; private set; }
    public OpCode OpCode { get; private set; }
    public bool IsMasked { get; private set; }
    public byte[] MaskingKey { get; private set; }
    /// <summary>
    /// Holds the 7-bit length code from the header: 0 to 125 is the real length, while 126 or 127
    /// means the real length is in ExtendedPayloadLength.
    /// </summary>
    public byte PayloadLength { get; private set; }
    public int ExtendedPayloadLength { get; private set; }
    public byte[] PayloadData { get; private set; }
    /// <summary>
    /// Picks the length that actually applies. For example, a 300-byte payload has PayloadLength
    /// 126 and ExtendedPayloadLength 300, so this returns 300.
    /// </summary>
    public int ActualPayloadLength
    {
        get
        {
            if (PayloadLength >= 126)
            {
                return ExtendedPayloadLength;
            }
            return PayloadLength;
        }
    }

    public string GetPayloadString()
    {
        if (PayloadData != null)
        {
            // Encoding.UTF8 does not throw on invalid bytes; they decode as replacement
            // characters.
            return Encoding.UTF8.GetString(PayloadData);
        }
        else
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Every frame built here has FinalFrame set, so messages are never fragmented. A null mask
    /// leaves the frame unmasked. The payloadLength argument lets a caller send only the first part
    /// of a larger buffer, such as a pooled stream's backing array.
    /// </summary>
    public static WebSocketFrame CreateFrame(OpCode opCode, byte[] payload, byte[] mask, int payloadLength = -1)
    {
        WebSocketFrame frame = new WebSocketFrame();
        frame.FinalFrame = true;
        frame.PayloadData = payload;
        frame.OpCode = opCode;

        if (mask != null)
        {
            if (mask.Length != 4)
            {
                // The masking key is XORed in a four-byte cycle, so any other length would
                // misalign the mask.
                throw new Exception("WebsocketFrame::CreateFrame - mask must be 4 bytes in length");
            }

            frame.MaskingKey = mask;
            frame.IsMasked = true;
        }

        // A value of -1 means the whole payload, and a null payload counts as zero. For 70000
        // bytes, the next branch sets PayloadLength to 127 with ExtendedPayloadLength 70000; for
        // 1000 bytes it sets 126.
        payloadLength = payloadLength == -1 ? (payload?.Length ?? 0) : payloadLength;
        if (payloadLength < 126)
        {
            frame.PayloadLength = (byte)payloadLength;
        }
        else if (payload != null)
        {
            frame.PayloadLength = (payloadLength < 65535) ? (byte)126 : (byte)127;
            frame.ExtendedPayloadLength = payloadLength;
        }

        return frame;
    }

    /// <summary>
    /// Throws if the stream ends partway through any part of the frame, if the opcode is undefined,
    /// or if the declared length exceeds int.MaxValue.
    /// </summary>
    public static WebSocketFrame ReadFrame(Stream networkStream)
    {
        byte[] header = new byte[2];
        // Reads until both bytes are in; fewer means the stream ended.
        if (networkStream.ReadAtLeast(header, 2, false) != 2)
        {
            throw new Exception("WebSocketFrame::ReadFrame() - Cannot read initial header from WebSocket.");
        }

        WebSocketFrame frame = new WebSocketFrame();
        // Byte 0 holds the FIN bit, three reserved bits and the 4-bit opcode. Byte 1 holds the
        // mask bit and the 7-bit length code.
        frame.FinalFrame = ((header[0] & 0x80) == 0x80);
        frame.RSV1set = ((header[0] & 0x40) == 0x40);
        frame.RSV2set = ((header[0] & 0x20) == 0x20);
        frame.RSV3set = ((header[0] & 0x10) == 0x10);
        frame.OpCodeByte = (byte)(header[0] & 0x0f);
        frame.IsMasked = ((header[1] & 0x80) == 0x80);
        // Validation happens before any length or payload is read, so an unknown opcode stops the
        // read at the header.
        frame.OpCode = ValidateOpCode(frame.OpCodeByte);
        frame.PayloadLength = (byte)(header[1] & 0x7f);

        // Values 126 and 127 mean that 2 or 8 further length bytes follow the header.
        if (frame.PayloadLength > 125)
        {
            ulong extendedLength = ReadExtendedPayloadLength(networkStream, frame.PayloadLength);
            if (extendedLength > int.MaxValue)
            {
                throw new Exception("WebSocketFrame::ReadFrame() - Payloads larger than MaxInt are not supported.");
            }

            // else just convert it to an int...it is not that big

            frame.ExtendedPayloadLength = (int)extendedLength;
        }

        // The masking key sits after the extended length and before the payload, so it must be
        // read in exactly this position.
        if (frame.IsMasked)
        {
            frame.MaskingKey = ReadMaskingKey(networkStream);
        }

        // A zero-length frame leaves PayloadData null, and GetPayloadString then returns an empty
        // string.
        if (frame.ActualPayloadLength > 0)
        {
            frame.PayloadData = ReadPayloadData(networkStream, frame.ActualPayloadLength, frame.MaskingKey);
        }

        // if we made it this far, we have a valid frame.
        return frame;
    }


    private static OpCode ValidateOpCode(byte opCodeByte)
    {
        // Enum.IsDefined rejects any 4-bit value that OpCode does not name, so the cast below
        // always gives a named member.
        if (!Enum.IsDefined(typeof(OpCode), (OpCode)opCodeByte))
        {
            throw new Exception(String.Format("WebSocketFrame::ValidateOpCode() - The provided opCode value '{0}' is not valid.", opCodeByte));
        }

        return (OpCode)opCodeByte;
    }

    /// <summary>
    /// The buffer starts at no more than DEFAULT_BUFFER_SIZE and doubles, capped at the declared
    /// length, only when it is full. A 5000-byte payload therefore grows 2048, 4096, 5000. When the
    /// loop ends, the buffer length equals actualPayloadLength exactly, so the unmask loop covers
    /// only payload bytes.
    /// </summary>
    private static byte[] ReadPayloadData(Stream networkStream, int actualPayloadLength, byte[] mask)
    {
        // grow the buffer as data arrives rather than trusting the declared length up front
        byte[] buffer = new byte[Math.Min(actualPayloadLength, WsSocketLib.DEFAULT_BUFFER_SIZE)];
        int totalRead = 0;
        while (totalRead < actualPayloadLength)
        {
            if (totalRead == buffer.Length)
            {
                Array.Resize(ref buffer, (int)Math.Min((long)buffer.Length * 2, actualPayloadLength));
            }

            // A single Read may return fewer bytes than asked for, so the loop keeps reading until
            // the declared total arrives.
            int read = networkStream.Read(buffer, totalRead, buffer.Length - totalRead);
            if (read <= 0)
            {
                throw new Exception("WebSocketFrame::ReadPayloadData() - Cannot read payload from stream.");
            }

            totalRead += read;
        }

        if (mask != null)
        {
            for (int i = 0; i < buffer.Length; i++)
            {
                buffer[i] = (byte)(buffer[i] ^ mask[i % 4]);
            }
        }

        return buffer;
    }

    private static ulong ReadExtendedPayloadLength(Stream networkStream, byte payloadLength)
    {
        if (payloadLength == 0)
        {
            return 0;
        }

        // Code 126 is followed by a 16-bit length, and code 127 by a 64-bit length.
        int length = (payloadLength == 126) ? 2 : 8;
        byte[] data = new byte[length];

        if (networkStream.ReadAtLeast(data, length, false) != length)
        {
            throw new Exception("WebSocketFrame::ReadExtendedPayloadLength() - Cannot read extended length from stream.");
        }

        // The wire order is big-endian. Reversing lets BitConverter read the value on a
        // little-endian host. For example, 01 2C becomes 300.
        Array.Reverse(data);

        ulong extendedLength = 0;

        if (length == 2)
        {
            extendedLength = BitConverter.ToUInt16(data, 0);
        }
        else
        {
            extendedLength = BitConverter.ToUInt64(data, 0);
        }

        return extendedLength;
    }

    private static byte[] ReadMaskingKey(Stream networkStream)
    {
        byte[] mask = new byte[4];
        if (networkStream.ReadAtLeast(mask, 4, false) != 4)
        {
            throw new Exception("WebSocketFrame::ReadMaskingKey() - Cannot read masking key from stream.");
        }

        return mask;
    }

    /// <summary>
    /// Builds the frame in a new MemoryStream and returns a copy of its bytes. MemoryStream.ToArray
    /// still works after Close.
    /// </summary>
    public byte[] ToBytes()
    {
        using (MemoryStream stream = new MemoryStream())
        {
            byte[] header = new byte[2];

            header[0] = FinalFrame ? (byte)0x80 : (byte)0;
            header[0] |= (byte)this.OpCode;

            header[1] |= (byte)(IsMasked ? 0x80 : 0);
            header[1] |= (byte)PayloadLength;

            stream.Write(header, 0, 2);

            if (PayloadLength > 125)
            {
                // this is a really hacky way to check the size of int
                if (PayloadLength == 126)
                {
                    // The cast to short keeps the low 16 bits, so lengths up to 65534 still come
                    // out as the correct two bytes once reversed.
                    header = BitConverter.GetBytes((short)ExtendedPayloadLength);
                }
                else
                {
                    header = BitConverter.GetBytes((long)ExtendedPayloadLength);
                }

                // Converts to the big-endian order the wire expects.
                Array.Reverse(header);
                stream.Write(header, 0, header.Length);
            }

            if (IsMasked)
            {
                stream.Write(MaskingKey, 0, 4);
            }

            if (ActualPayloadLength > 0)
            {
                if (IsMasked)
                {
                    for (int i = 0; i < ActualPayloadLength; i++)
                    {
                        // Masks while writing and leaves PayloadData itself unchanged.
                        stream.WriteByte((byte)(PayloadData[i] ^ MaskingKey[i % 4]));
                    }
                }
                else
                {
                    stream.Write(PayloadData, 0, ActualPayloadLength);
                }
            }
            stream.Close();
            return stream.ToArray();
        }
    }

    /// <summary>
    /// Write the frame to a provided stream - in order to avoid buffer copies
    /// </summary>
    public MemoryStream ToStream(MemoryStream stream)
    {
        byte[] header = new byte[2];

        header[0] = FinalFrame ? (byte)0x80 : (byte)0;
        header[0] |= (byte)this.OpCode;

        header[1] |= (byte)(IsMasked ? 0x80 : 0);
        header[1] |= (byte)PayloadLength;

        stream.Write(header, 0, 2);

        if (PayloadLength > 125)
        {
            // this is a really hacky way to check the size of int
            if (PayloadLength == 126)
            {
                header = BitConverter.GetBytes((short)ExtendedPayloadLength);
            }
            else
            {
                header = BitConverter.GetBytes((long)ExtendedPayloadLength);
            }

            Array.Reverse(header);
            stream.Write(header, 0, header.Length);
        }

        if (IsMasked)
        {
            stream.Write(MaskingKey, 0, 4);
        }

        if (ActualPayloadLength > 0)
        {
            if (IsMasked)
            {
                for (int i = 0; i < ActualPayloadLength; i++)
                {
                    stream.WriteByte((byte)(PayloadData[i] ^ MaskingKey[i % 4]));
                }
            }
            else
            {
                stream.Write(PayloadData, 0, ActualPayloadLength);
            }
        }

        return stream;
    }

    public override string ToString()
    {
        StringBuilder sb = new StringBuilder();

        sb.AppendLine("WebSocketFrame...");
        sb.AppendLine(string.Format("\tFinalFrame: {0}", FinalFrame));
        sb.AppendLine(string.Format("\tRSV1set: {0}", RSV1set));
        sb.AppendLine(string.Format("\tRSV2set: {0}", RSV2set));
        sb.AppendLine(string.Format("\tRSV3set: {0}", RSV3set));
        sb.AppendLine(string.Format("\tOpCodeByte: {0}", OpCodeByte));
        sb.AppendLine(string.Format("\tOpCode: {0}", OpCode.ToString()));
        sb.AppendLine(string.Format("\tIsMasked: {0}", IsMasked));
        sb.AppendLine(string.Format("\tMaskingKey: {0}", MaskingKey));
        sb.AppendLine(string.Format("\tPayloadLength: {0}", PayloadLength));
        sb.AppendLine(string.Format("\tExtendedPayloadLength: {0}", ExtendedPayloadLength));

        if (OpCode == OpCode.Textframe)
        {
            sb.AppendLine(string.Format("\tPayloadData: {0}", GetPayloadString()));
        }

        return sb.ToString();
    }
}
