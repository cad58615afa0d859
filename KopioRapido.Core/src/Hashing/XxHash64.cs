/*
 * Computes a 64-bit XxHash64 digest incrementally. Append may be called any number of times with
 * chunks of any size; input is consumed in 32-byte stripes that feed four accumulators, one
 * little-endian 64-bit lane each. Leftover bytes wait in a buffer until the next Append or until
 * Digest folds them in. Digest only reads state, so it can be called repeatedly, and later Appends
 * continue the same stream.
 */
using System;
using System.Buffers.Binary;

namespace KopioRapido.Core.Hashing;

/// <summary>
/// Pure C# implementation of XxHash64.
/// Much faster than SHA256 for block-level change detection and resume.
/// </summary>
public sealed class XxHash64
{
    private const ulong Prime1 = 11400714785074694791;
    private const ulong Prime2 = 14029467366897019727;
    private const ulong Prime3 = 1609587929392839161;
    private const ulong Prime4 = 9650029242287828579;
    private const ulong Prime5 = 2870177450012600261;

    /// <summary>
    /// Accumulators start from a seed of zero; unchecked is needed because these constant
    /// expressions overflow or underflow at compile time.
    /// </summary>
    private ulong _acc1 = unchecked(Prime1 + Prime2);
    private ulong _acc2 = Prime2;
    private ulong _acc3;
    private ulong _acc4 = unchecked((ulong)0 - Prime1);
    /// <summary>
    /// Number of pending bytes in _buffer, from 0 to 31 between calls.
    /// </summary>
    private int _bufferLen;
    private readonly byte[] _buffer = new byte[32];
    private long _totalLen;

    public void Append(ReadOnlySpan<byte> data)
    {
        _totalLen += data.Length;

        // Tops up a partial stripe first: with 10 bytes pending and 30 new, 22 complete the
        // stripe, it is processed, and the other 8 continue below.
        if (_bufferLen > 0)
        {
            int toCopy = Math.Min(32 - _bufferLen, data.Length);
            data.Slice(0, toCopy).CopyTo(_buffer.AsSpan(_bufferLen));
            _bufferLen += toCopy;

            if (_bufferLen == 32)
            {
                ProcessBlock(_buffer.AsSpan(0, 32));
                _bufferLen = 0;
                data = data.Slice(toCopy);
            }
            else
            {
                return;
            }
        }

        while (data.Length >= 32)
        {
            ProcessBlock(data.Slice(0, 32));
            data = data.Slice(32);
        }

        if (data.Length > 0)
        {
            data.CopyTo(_buffer.AsSpan(0, data.Length));
            _bufferLen = data.Length;
        }
    }

    public ulong Digest()
    {
        ulong result;

        // The accumulators only hold data once 32 bytes have been seen; below that, _acc3 still
        // equals the zero seed.
        if (_totalLen >= 32)
        {
            result = Rotl(_acc1, 1) + Rotl(_acc2, 7) + Rotl(_acc3, 12) + Rotl(_acc4, 18);
            result = MergeRound(result, _acc1);
            result = MergeRound(result, _acc2);
            result = MergeRound(result, _acc3);
            result = MergeRound(result, _acc4);
        }
        else
        {
            result = _acc3 + Prime5;
        }

        result += (ulong)_totalLen;

        // Pending bytes fold in as 8-byte steps, then at most one 4-byte step, then single bytes:
        // 13 leftover bytes take one 8-byte step, one 4-byte step and one single byte.
        var remaining = _buffer.AsSpan(0, _bufferLen);
        while (remaining.Length >= 8)
        {
            result = Rotl(result ^ (Rotl(ReadUInt64(remaining) * Prime2, 31) * Prime1), 27) * Prime1 + Prime4;
            remaining = remaining.Slice(8);
        }
        if (remaining.Length >= 4)
        {
            result = Rotl(result ^ (ReadUInt32(remaining) * Prime1), 23) * Prime2 + Prime3;
            remaining = remaining.Slice(4);
        }
        while (remaining.Length > 0)
        {
            result = Rotl(result ^ (remaining[0] * Prime5), 11) * Prime1;
            remaining = remaining.Slice(1);
        }

        result ^= result >> 33;
        result *= Prime2;
        result ^= result >> 29;
        result *= Prime3;
        result ^= result >> 32;

        return result;
    }

    private static ulong MergeRound(ulong acc, ulong val)
    {
        val = Rotl(val * Prime2, 31) * Prime1;
        return ((acc ^ val) * Prime1) + Prime4;
    }

    private void ProcessBlock(ReadOnlySpan<byte> block)
    {
        _acc1 = Rotl(_acc1 + ReadUInt64(block) * Prime2, 31) * Prime1;
        _acc2 = Rotl(_acc2 + ReadUInt64(block.Slice(8)) * Prime2, 31) * Prime1;
        _acc3 = Rotl(_acc3 + ReadUInt64(block.Slice(16)) * Prime2, 31) * Prime1;
        _acc4 = Rotl(_acc4 + ReadUInt64(block.Slice(24)) * Prime2, 31) * Prime1;
    }

    /// <summary>
    /// Callers pass between 1 and 31 bits, so neither shift reaches 64.
    /// </summary>
    private static ulong Rotl(ulong v, int bits) => (v << bits) | (v >> (64 - bits));
    private static ulong ReadUInt64(ReadOnlySpan<byte> s) => BinaryPrimitives.ReadUInt64LittleEndian(s);
    private static uint ReadUInt32(ReadOnlySpan<byte> s) => BinaryPrimitives.ReadUInt32LittleEndian(s);
}
